/*
 * Adds a script's id, name, text and add time to the base request.
 */
namespace CalteTra.Model
{
    public class ScriptsRequest : BaseRequest
    {
        public string id { get; set; }
        public string name { get; set; }
        public string script { get; set; }
        public string addtime { get; set; }
    }
}
