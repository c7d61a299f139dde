/*
 * Extends BaseRequest with a parent id, a name and a ConfirmRestore flag.
 */
namespace CalteTra.Model;

public class LedgerCategoryRequest : BaseRequest
{
    public int ParentId { get; set; }

    public string Name { get; set; } = "";

    public bool ConfirmRestore { get; set; }
}
