/*
 * List-carrying response; Status, Message and IsAdmin are public fields, not properties.
 */
namespace CalteTra.Model
{
    public class JsonDataResponse<T>
    {
        public List<T> Data { get; set; }
        public string Act { get; set; }

        public string Status = "";

        public string Message = "";
        public string IsAdmin = "0";
    }
}
