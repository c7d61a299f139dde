using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using CalteTra.Model;
using Rectangle = System.Drawing.Rectangle;
using Bitmap = System.Drawing.Bitmap;

namespace ObsaRix.BLL
{
    /// <summary>屏幕截图与取色（物理像素坐标，覆盖全部显示器）。</summary>
    public static class Win32ScreenCaptureService
    {
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] private static extern uint GetPixel(IntPtr hdc, int x, int y);

        /// <summary>Bounds of every monitor, in the order Windows lists them.</summary>
        public static Rectangle[] GetMonitorBounds() =>
            System.Windows.Forms.Screen.AllScreens.Select(screen => screen.Bounds).ToArray();

        public static Bitmap CaptureScreen(Rectangle bounds)
        {
            var bitmap = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
            return bitmap;
        }

        /// <summary>The colour of one screen pixel as "#RRGGBB".</summary>
        public static string GetPixelColorHex(int x, int y)
        {
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                // GetPixel returns 0x00BBGGRR.
                uint color = GetPixel(hdc, x, y);
                return $"#{color & 0xFF:X2}{(color >> 8) & 0xFF:X2}{(color >> 16) & 0xFF:X2}";
            }
            finally { ReleaseDC(IntPtr.Zero, hdc); }
        }
    }

    /// <summary>输入法列表中的一项。</summary>
    public class AutomationInputMethodOption
    {
        public string InputMethodId { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>“选择输入法”步骤保存的目标（user_params 即此对象）。</summary>
    public class AutomationInputMethodSelection
    {
        public string InputMethodId { get; set; }
        public string InputMethodName { get; set; }
    }

    /// <summary>
    /// Windows 已加载的键盘布局与输入法。Id 是键盘布局句柄（HKL）的 8 位十六进制；
    /// EnglishModeId 表示“英文输入（英文模式）”，执行时使用美式英语键盘 00000409。
    /// </summary>
    public static class AutomationInputMethod
    {
        public const string EnglishModeId = "EnglishMode";
        public const string EnglishLayoutId = "00000409";

        [DllImport("user32.dll")] private static extern int GetKeyboardLayoutList(int nBuff, [Out] IntPtr[] lpList);

        public static List<AutomationInputMethodOption> GetInstalledInputMethods()
        {
            var options = new List<AutomationInputMethodOption>
            {
                new AutomationInputMethodOption { InputMethodId = EnglishModeId, DisplayName = "英文输入（英文模式）" }
            };
            int count = GetKeyboardLayoutList(0, null);
            var layouts = new IntPtr[count];
            GetKeyboardLayoutList(count, layouts);
            foreach (var hkl in layouts)
            {
                uint value = (uint)((ulong)hkl.ToInt64() & 0xFFFFFFFF);
                int languageId = (int)(value & 0xFFFF);
                string language;
                try { language = CultureInfo.GetCultureInfo(languageId).DisplayName; }
                catch (CultureNotFoundException) { language = languageId.ToString("X4"); }
                string layout = GetLayoutText(value);
                options.Add(new AutomationInputMethodOption
                {
                    InputMethodId = value.ToString("X8"),
                    DisplayName = string.IsNullOrEmpty(layout) ? language : $"{language} - {layout}"
                });
            }
            return options;
        }

        /// <summary>
        /// The layout's name from the registry. An IME handle (high word E0xx) is its own layout id;
        /// otherwise the id is the language id padded to eight digits.
        /// </summary>
        private static string GetLayoutText(uint hkl)
        {
            uint high = hkl >> 16;
            string klid = (high & 0xF000) == 0xE000 ? hkl.ToString("X8") : (hkl & 0xFFFF).ToString("X8");
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + klid);
                return key?.GetValue("Layout Text")?.ToString() ?? "";
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// 注释步骤的朗读：参数 Speak 为 true 时，执行到该注释会朗读 Text。
    /// 语音在执行或保存前用 Windows 语音合成生成到 Audio\Comment 下（按文字的 SHA-256 命名，
    /// 相同文字复用），执行时只播放已生成的文件。
    /// </summary>
    public static class AutomationCommentSpeech
    {
        public static bool IsSpeechEnabled(JObject parameters) =>
            parameters["Speak"]?.Type == JTokenType.Boolean && parameters["Speak"].Value<bool>();

        public static void Validate(string text, bool speechEnabled)
        {
            if (!speechEnabled) return;
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("开启朗读的注释内容不能为空。");
            if (text.Length > 1000)
                throw new InvalidOperationException("朗读的注释内容不能超过1000个字。");
        }

        public static string GetAudioPath(string text)
        {
            string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Comment", name + ".wav");
        }

        public static async Task PrepareTaskAsync(List<ActionStepsModel> steps, Action<string> report)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].as_type != "Comment" || string.IsNullOrEmpty(steps[i].as_user_params)) continue;
                var parameters = JObject.Parse(steps[i].as_user_params);
                if (!IsSpeechEnabled(parameters)) continue;
                string text = parameters["Text"]?.ToString() ?? "";
                Validate(text, true);
                string path = GetAudioPath(text);
                if (File.Exists(path)) continue;

                report($"正在生成第 {i + 1} 步注释语音…");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var synthesizer = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
                using var stream = await synthesizer.SynthesizeTextToStreamAsync(text);
                // Written to a temporary name first, so an interrupted write is never taken as a
                // finished file.
                string temporary = path + ".tmp";
                using (var input = stream.AsStreamForRead())
                using (var output = File.Create(temporary))
                    await input.CopyToAsync(output);
                File.Move(temporary, path, true);
            }
        }
    }
}
