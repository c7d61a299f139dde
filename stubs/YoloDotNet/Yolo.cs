// Stand-in for YoloDotNet's Yolo detector (the package is not served here): only the members the code calls. It loads no ONNX model and finds nothing.
using SkiaSharp;
using YoloDotNet.Models;

namespace YoloDotNet
{
    /// <summary>A YOLO model run by the execution provider the options name.</summary>
    public class Yolo : IDisposable
    {
        public Yolo(YoloOptions options)
        {
        }

        /// <summary>Objects found in the image with at least the given confidence, overlaps above iou merged.</summary>
        public List<ObjectDetection> RunObjectDetection(SKBitmap image, double confidence, double iou)
        {
            return new List<ObjectDetection>();
        }

        public void Dispose()
        {
        }
    }
}
