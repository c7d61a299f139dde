/*
 * Request body that extends BaseRequest with string-typed id, order, type and user parameter
 * fields.
 */
namespace CalteTra.Model
{
    public class ActionStepsRequest:BaseRequest
    {
        public string id { get; set; }
        public string s_id { get; set; }
        public string order { get; set; }
        public string type { get; set; }
        public string user_params { get; set; }

       
    }
}
