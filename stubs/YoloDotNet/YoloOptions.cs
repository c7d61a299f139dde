// Stand-in for YoloDotNet's options and execution providers (the package is not served here): only the members the code calls.
namespace YoloDotNet.Models
{
    /// <summary>How a Yolo instance loads and runs its model.</summary>
    public class YoloOptions
    {
        public IExecutionProvider ExecutionProvider { get; set; }
    }

    /// <summary>Runs the model on some device; CpuExecutionProvider is the one the code uses.</summary>
    public interface IExecutionProvider
    {
    }
}

namespace YoloDotNet.ExecutionProvider.Cpu
{
    /// <summary>Runs the ONNX model at modelPath on the CPU.</summary>
    public class CpuExecutionProvider : YoloDotNet.Models.IExecutionProvider
    {
        public CpuExecutionProvider(string modelPath)
        {
        }
    }
}
