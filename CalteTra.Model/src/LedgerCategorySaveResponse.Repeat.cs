/*
 * Adds an int Id and a RestoreRequired flag to JsonBaseResponse.
 */
namespace CalteTra.Model;

public class LedgerCategorySaveResponse : JsonBaseResponse
{
    public int Id { get; set; }

    public bool RestoreRequired { get; set; }
}
