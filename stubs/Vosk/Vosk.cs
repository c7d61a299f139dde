// Stand-in for the Vosk package (the package is not served here): only the members the code calls; it loads no model and recognises nothing.
namespace Vosk
{
    public static class Vosk
    {
        /// <summary>A negative level turns Vosk's own log output off.</summary>
        public static void SetLogLevel(int level)
        {
        }
    }

    /// <summary>A recognition model loaded from its folder.</summary>
    public class Model : IDisposable
    {
        public Model(string modelPath)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Takes 16-bit mono PCM at the sample rate it was made with. Results are JSON: Result() gives
    /// {"text" : "..."}, PartialResult() gives {"partial" : "..."}.
    /// </summary>
    public class VoskRecognizer : IDisposable
    {
        public VoskRecognizer(Model model, float sampleRate)
        {
        }

        /// <summary>True once a phrase has ended and Result() holds its text.</summary>
        public bool AcceptWaveform(byte[] data, int length)
        {
            return false;
        }

        public string Result()
        {
            return "{\"text\" : \"\"}";
        }

        public string PartialResult()
        {
            return "{\"partial\" : \"\"}";
        }

        public void Dispose()
        {
        }
    }
}
