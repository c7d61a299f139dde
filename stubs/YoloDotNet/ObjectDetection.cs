// Stand-in for YoloDotNet's detection result types (the package is not served here): only the members the code calls.
namespace YoloDotNet.Models
{
    /// <summary>One object found in an image.</summary>
    public class ObjectDetection
    {
        public LabelModel Label { get; set; }
    }

    /// <summary>The class the model names the object with, e.g. "bus".</summary>
    public class LabelModel
    {
        public string Name { get; set; }
    }
}
