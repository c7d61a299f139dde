// Stand-in for the ObsaRixPlus TTS service, an outside server: not the real service. Written from what
// CalteTra's RequiredMattersController sends and reads. It makes a WAV file from the text with Debian's
// espeak-ng (Mandarin voice "cmn"; the voice and emotion asked for are not used) and checks no membership:
// any non-empty bearer token is taken.
//   POST <BaseUrl> {speech_id, input_text, voice, emotion}, Authorization: Bearer <token>
//     -> {"Status":"200","Msg":"success","Data":{"speech_id","result_url","sha256","size"}}
//   GET /results/<file> -> the audio file (result_url)
// The caller takes only an https result_url: run it on https (the ASP.NET Core development certificate,
// `dotnet dev-certs https --trust`). Start: dotnet run --project stubs/ObsaRixTTS [-- --urls https://127.0.0.1:5090]
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace ObsaRixTTS
{
    public static class TtsServer
    {
        public const string DefaultUrl = "https://127.0.0.1:5090";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }
            var app = builder.Build();
            string resultDir = Path.Combine(Path.GetTempPath(), "ObsaRixTTS");
            Directory.CreateDirectory(resultDir);

            app.MapGet("/results/{name}", (string name) =>
            {
                string path = Path.Combine(resultDir, Path.GetFileName(name));
                return File.Exists(path) ? Results.File(path, "audio/wav") : Results.NotFound();
            });

            app.MapPost("/{**path}", async (HttpContext context) =>
            {
                string auth = context.Request.Headers.Authorization.ToString();
                if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Length <= 7)
                {
                    return Results.Json(new { Status = "401", Msg = "缺少令牌" }, statusCode: 401);
                }

                JsonNode body;
                try
                {
                    body = await JsonNode.ParseAsync(context.Request.Body);
                }
                catch (Exception)
                {
                    body = null;
                }
                string text = body?["input_text"]?.GetValue<string>()?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    return Results.Json(new { Status = "400", Msg = "input_text为空" }, statusCode: 400);
                }
                string speechId = body["speech_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();

                string fileName = Guid.NewGuid().ToString("N") + ".wav";
                string filePath = Path.Combine(resultDir, fileName);
                var startInfo = new ProcessStartInfo("espeak-ng")
                {
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                foreach (var arg in new[] { "-v", "cmn", "-w", filePath, "--stdin" })
                {
                    startInfo.ArgumentList.Add(arg);
                }
                try
                {
                    using var process = Process.Start(startInfo);
                    await process.StandardInput.WriteAsync(text);
                    process.StandardInput.Close();
                    string error = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    if (process.ExitCode != 0 || !File.Exists(filePath))
                    {
                        return Results.Json(new { Status = "500", Msg = "espeak-ng失败：" + error.Trim() }, statusCode: 500);
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    return Results.Json(new { Status = "500", Msg = "找不到espeak-ng：" + ex.Message }, statusCode: 500);
                }

                byte[] audio = await File.ReadAllBytesAsync(filePath);
                string resultUrl = context.Request.Scheme + "://" + context.Request.Host + "/results/" + fileName;
                return Results.Json(new
                {
                    Status = "200",
                    Msg = "success",
                    Data = new
                    {
                        speech_id = speechId,
                        result_url = resultUrl,
                        sha256 = Convert.ToHexString(SHA256.HashData(audio)),
                        size = audio.Length
                    }
                });
            });

            return app;
        }
    }
}
