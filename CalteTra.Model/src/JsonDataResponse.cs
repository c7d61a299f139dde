/*
 * List envelope in which Status, Message and IsAdmin are public fields; IsAdmin defaults to "0".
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
