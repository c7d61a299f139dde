/*
 * Turns start-at-login on and off for the running executable through the current user's Run
 * registry key, and reports whether it is on. The constructor captures the assembly name, the
 * executable path and the file name without extension. EnableAutoStart writes a value named after
 * the file name that holds the quoted path plus -autostart. IsAutoStartEnabled reads that value
 * back and compares its path part, and DisableAutoStart deletes the value under either name.
 * Failures are logged and reported as false instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Utils
{
    // 开机自启动管理类，负责启用、禁用和检查应用程序的开机自启动状态
    public class AutoStartManager
    {
        // Windows开机自启动的注册表路径
        private const string RegistryRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        // 应用名称，用作注册表键值
        private readonly string _applicationName;

        // 旧应用名称（程序集名称），用作注册表键值
        private readonly string _applicationOldName;

        // 应用程序可执行文件路径
        private readonly string _executablePath;

        /// <summary>
        /// If reading the process details fails, a dialog is shown and the three fields stay null.
        /// </summary>
        public AutoStartManager()
        {
            // 获取应用程序的名称和路径
            try
            {
                _applicationOldName = Assembly.GetExecutingAssembly().GetName().Name;
                _executablePath = Process.GetCurrentProcess().MainModule!.FileName;
                // 使用程序文件名作为注册表项的值名称（例如 "HiTorMon.exe" 的 "HiTorMon"）
                _applicationName = Path.GetFileNameWithoutExtension(_executablePath);
                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"获取应用程序信息失败: {ex.Message}", "错误", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // 启用开机自启动
        public bool EnableAutoStart()
        {
            try
            {
                // 打开开机自启动的注册表项（可写模式）
                var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true);

                // OpenSubKey returns null when the Run key doesn't exist yet, so the key is
                // created, which also opens it for writing.
                if (key == null)
                {
                    //创建注册表项
                    key = Registry.CurrentUser.CreateSubKey(RegistryRunKey);
                    LogUtils.LogInfo(
                        @"未创建注册表项，需要创建SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                        LogType.AutoStart);
                }
                else
                {
                    LogUtils.LogInfo(
                        @"注册表项存在，无需要创建：SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                        LogType.AutoStart);
                }

                // using (key) disposes whichever handle was obtained, whether opened or created.
                using (key)
                {
                    if (key == null) return false;
                    // 在开机自启动中添加应用程序配置
                    // 值名称: _applicationName (程序文件名)
                    // 值数据: 带引号的执行文件路径 + "-autostart" 参数
                    LogUtils.LogInfo(
                        $"注册键：{RegistryRunKey},应用名称:{_applicationName},启动路径：{_executablePath}",
                        LogType.AutoStart);
                    // Quoting keeps a path with spaces in one piece. An existing value of the same
                    // name is overwritten, so repeated calls leave a single entry.
                    key.SetValue(_applicationName, $"\"{_executablePath}\" -autostart");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"设置开机自启动失败: {ex.Message}", LogType.AutoStart);
                return false;
            }
        }

        // 禁用开机自启动
        public bool DisableAutoStart(bool oldName)
        {
            try
            {
                // 打开开机自启动的注册表项（可写模式）

                using (var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true))
                {
                    // Without the Run key there is nothing to delete, and false is returned.
                    if (key == null)
                    {
                        LogUtils.LogInfo(
                            @"2.1 取消自启动失败SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                            LogType.AutoStart);
                        return false;
                    }

                    // 删除应用程序的开机自启动配置

                    LogUtils.LogInfo("2.2 取消自启动成功，应用名称" + _applicationOldName,
                        LogType.AutoStart);
                    // oldName selects the assembly-name value instead of the file-name one, so an
                    // entry under either name can be removed.
                    if (oldName)
                    {
                        key.DeleteValue(_applicationOldName, false);
                    }
                    else
                    {
                        key.DeleteValue(_applicationName, false);
                    }


                    // Reached whether or not the value existed, because DeleteValue was told not
                    // to throw on a missing name.
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"取消自启动失败：{ex.Message}", LogType.AutoStart);
                return false;
            }
        }

        // 从注册表值中提取可执行文件路径
        private string ExtractExecutablePath(string registryValue)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(registryValue))
                return registryValue;

            // 如果值以引号开头，找到闭合引号
            if (registryValue.StartsWith("\""))
            {
                // Looks for a quote followed by a space, which marks the end of a quoted path with
                // arguments after it. Example: "\"D:\\My App\\x.exe\" -autostart" yields D:\My
                // App\x.exe.
                var closingQuoteIndex = registryValue.IndexOf("\" ", 1);
                if (closingQuoteIndex > 0)
                {
                    // 提取引号内的路径
                    return registryValue.Substring(1, closingQuoteIndex - 1);
                }
            }

            // 如果没有引号或找不到闭合引号，检查是否有空格分隔的参数
            if (registryValue.Contains(" "))
            {
                // 通常可执行文件路径是第一个部分（如果还没有引号）
                return registryValue.Split(' ')[0];
            }

            // A value with no quote-space pair is cut at its first space if it has one, so an
            // unquoted "x.exe -autostart" gives x.exe. A value with no space at all is returned
            // whole.
            return registryValue;
        }

        // 检查应用程序是否已设置为开机自启动
        public bool IsAutoStartEnabled()
        {
            try
            {
                // 打开开机自启动的注册表项（只读模式）
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, false))
                {
                    // No Run key means auto-start is off.
                    if (key == null)
                        return false;

                    // 获取应用程序配置的值（可能包含参数）
                    var registryValue = key.GetValue(_applicationName) as string;
                    // Only the file-name value is checked, not the assembly-name one.
                    var isEnabled = false;

                    // 如果找到了注册表值，则进一步比较路径部分
                    if (!string.IsNullOrEmpty(registryValue))
                    {
                        // 提取注册表值中的可执行文件路径部分
                        var registryPath = ExtractExecutablePath(registryValue);
                        // 比较路径是否一致
                        isEnabled = registryPath == _executablePath;
                    }

                    // True only when the value exists and its extracted path equals the current
                    // executable path exactly, using ordinal, case-sensitive comparison. An entry
                    // pointing at another location reads as off.
                    return isEnabled;
                }
            }
            catch (Exception ex)
            {
                // 捕获异常但不显示消息框，只记录错误信息
                LogUtils.LogInfo($"检查开机自启动状态失败: {ex.Message}", LogType.AutoStart);
                return false;
            }
        }
    }
}
