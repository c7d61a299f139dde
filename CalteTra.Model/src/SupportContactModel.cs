/*
 * Holds two contact strings, both empty until they are set.
 */
namespace CalteTra.Model
{
    public sealed class SupportContactModel
    {
        public string EngineerWechat { get; set; } = "";

        public string EngineerWechatImageUrl { get; set; } = "";
    }
}
