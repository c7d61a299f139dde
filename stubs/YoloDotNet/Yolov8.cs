// Stand-in for the Yolov8 detector that ImageRecognitionService calls (no package served here holds it): it loads no ONNX model and finds nothing.
namespace YoloDotNet.Models
{
    /// <summary>A YOLOv8 ONNX model loaded from onnxPath; Detect reads an image file and lists what it finds.</summary>
    public class Yolov8 : IDisposable
    {
        public Yolov8(string onnxPath)
        {
        }

        public List<ObjectDetection> Detect(string imagePath)
        {
            return new List<ObjectDetection>();
        }

        public void Dispose()
        {
        }
    }
}
