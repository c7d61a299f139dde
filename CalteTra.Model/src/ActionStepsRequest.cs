/*
 * Flat request form of an action step: id, s_id, order, type and the raw user_params JSON string.
 */
namespace CalteTra.Model
{
    public class ActionStepsRequest:BaseRequest
    {
        public string? id { get; set; }
        public string? s_id { get; set; }
        public string? order { get; set; }
        public string? type { get; set; }
        public string? user_params { get; set; }
    }
}
