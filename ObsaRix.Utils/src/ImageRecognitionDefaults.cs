/*
 * Supplies a fixed default: the one static method always returns true.
 */
#nullable enable

namespace ObsaRix.Utils
{
    public static class ImageRecognitionDefaults
    {
        public static bool DetectDefault()
        {
            return true;
        }
    }
}
