using System.Diagnostics;
using System.Text;

namespace ObsaRix.Service
{
    /// <summary>一次外部程序运行的结果：退出码与完整的标准输出、标准错误。</summary>
    public sealed class CommandResult
    {
        public int ExitCode { get; init; }

        public string StandardOutput { get; init; } = string.Empty;

        public string StandardError { get; init; } = string.Empty;
    }

    /// <summary>运行外部程序（ffprobe、ffmpeg），不显示窗口，并收集其输出。</summary>
    public static class ProcessRunner
    {
        /// <summary>
        /// Each argument is passed as its own item, so paths with spaces need no quoting. Both
        /// streams are read while the program runs, so a full pipe never stalls it; errorLine, when
        /// given, also gets each standard-error line as it arrives (ffmpeg writes its progress
        /// there). Cancelling kills the program and its children and throws
        /// OperationCanceledException.
        /// </summary>
        public static async Task<CommandResult> RunCapturedAsync(string fileName, string[] arguments, CancellationToken cancellationToken, Action<string>? errorLine)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            var standardError = new StringBuilder();
            Task<string> readOutput = process.StandardOutput.ReadToEndAsync();
            Task readError = Task.Run(async () =>
            {
                string? line;
                while ((line = await process.StandardError.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    standardError.AppendLine(line);
                    errorLine?.Invoke(line);
                }
            });

            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // 进程已自行退出。
                }
                throw;
            }

            // The streams end once the program has exited, so both reads finish here.
            string standardOutput = await readOutput.ConfigureAwait(false);
            await readError.ConfigureAwait(false);
            return new CommandResult
            {
                ExitCode = process.ExitCode,
                StandardOutput = standardOutput,
                StandardError = standardError.ToString()
            };
        }
    }
}
