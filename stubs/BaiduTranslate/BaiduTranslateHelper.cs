// Stand-in for the Baidu translation service (no translation here): Translate returns the text it is given.
namespace CalteTra.Utils
{
    public static class BaiduTranslateHelper
    {
        public static string Translate(string text, string from, string to, string appId, string secretKey)
        {
            return text;
        }
    }
}
