using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaRix;

/// <summary>
/// Opens the chosen browser's home or startup settings page for BrowserHomePageSetupWindow.
/// Browsers refuse their internal settings addresses (edge://, chrome://, about:) from other
/// programs, so a new blank window is started and the address is typed into its address bar
/// (Ctrl+L, the address, Enter). The clipboard is left alone, so the copied home URL stays there.
/// </summary>
internal static class BrowserSettingsNavigator
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    internal static async Task OpenAsync(int browser, bool startup, CancellationToken token)
    {
        var url = BrowserHomePageSetup.SettingsUrl(browser, startup);
        var before = GetForegroundWindow();
        using (Process.Start(BrowserHomePageSetup.SettingsStartInfo(browser))) { }

        // The new window takes the foreground once the browser has opened it; a running browser
        // hands the window to its existing process, so the started process is not waited on.
        var waited = 0;
        while (GetForegroundWindow() == before || GetForegroundWindow() == IntPtr.Zero)
        {
            if (waited >= 15000) throw new TimeoutException("浏览器窗口未在 15 秒内出现");
            await Task.Delay(200, token);
            waited += 200;
        }

        // The blank page needs a moment before its address bar takes keys.
        await Task.Delay(1000, token);
        System.Windows.Forms.SendKeys.SendWait("^l");
        await Task.Delay(300, token);
        // SendKeys treats + ^ % ~ ( ) { } [ ] as commands; braces make them plain characters.
        System.Windows.Forms.SendKeys.SendWait(Regex.Replace(url, @"[+^%~(){}\[\]]", "{$0}"));
        System.Windows.Forms.SendKeys.SendWait("{ENTER}");
    }
}
