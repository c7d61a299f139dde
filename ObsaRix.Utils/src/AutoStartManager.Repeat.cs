/*
 * Manages a per-user Windows Run registry entry that starts the current executable at sign-in with
 * a "-autostart" argument. The constructor captures the assembly name, the full executable path
 * and the file name without extension. The entry is written and checked under the file name, while
 * removal can target either that name or the assembly name. Enabling opens or creates the Run key,
 * and disabling deletes a value without failing when it is absent. The check reads the stored
 * command back, strips the arguments and compares the path with the current one. Failures are
 * logged and reported as false instead of thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using CalteTra.Utils;
using Model = CalteTra.Model;

namespace ObsaRix.Utils
{
    public class AutoStartManager
    {
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the entry affects only the current user and needs no
        /// elevation.
        /// </summary>
        private const string RegistryRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        // 存储应用程序信息
        private readonly string _applicationOldName;
        private readonly string _applicationName;
        private readonly string _executablePath;

        public AutoStartManager()
        {
            try
            {
                // 获取应用程序名称和路径
                _applicationOldName = Assembly.GetExecutingAssembly().GetName().Name;
                // Full path of the running executable; moving the program changes it, and
                // IsAutoStartEnabled then no longer matches the stored entry.
                _executablePath = Process.GetCurrentProcess().MainModule.FileName;
                _applicationName = Path.GetFileNameWithoutExtension(_executablePath);
                System.Console.WriteLine("");
            }
            catch (Exception ex)
            {
                // The error is shown and construction still completes, leaving any field not yet
                // assigned at null.
                MessageBox.Show("获取应用程序信息失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 设置开机自启动
        /// </summary>
        public bool EnableAutoStart()
        {
            try
            {
                // 检查注册表中是否已经存在
                var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true);
                // OpenSubKey returns null when the key does not exist, so it is created here.
                if (key == null)
                {
                    key = Registry.CurrentUser.CreateSubKey(RegistryRunKey);
                    LogUtils.LogInfo("未创建注册表项，需要创建SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
                        Model.LogType.AutoStart);
                }
                else
                {
                    LogUtils.LogInfo("注册表项存在，无需要创建：SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
                        Model.LogType.AutoStart);
                }

                // Disposes whichever handle was obtained, whether it was opened or created.
                using (key)
                {
                    if (key == null)
                        return false;

                    // The value written below wraps the path in quotes so that paths with spaces
                    // can be split from the argument, e.g. "\"C:\App Dir\App.exe\" -autostart";
                    // ExtractExecutablePath depends on this shape.
                    LogUtils.LogInfo(
                        $"注册键：{RegistryRunKey},应用名称:{_applicationName},启动路径：{_executablePath}",
                        Model.LogType.AutoStart);
                    // 添加启动项，带一个自定义的启动参数，以便在自启动时不打开主窗口而是托盘
                    key.SetValue(_applicationName, "\"" + _executablePath + "\" -autostart");

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("设置开机自启动失败: " + ex.Message, Model.LogType.AutoStart);
                return false;
            }
        }

        /// <summary>
        /// 取消开机自启动
        /// </summary>
        public bool DisableAutoStart(bool oldName)
        {
            try
            {
                // Opened writable because a value is deleted below.
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, true))
                {
                    if (key == null)
                    {
                        LogUtils.LogInfo("2.1 取消自启动失败SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
                            Model.LogType.AutoStart);
                        return false;
                    }
                    else
                    {
                        LogUtils.LogInfo("2.2 取消自启动成功，应用名称" + _applicationOldName, Model.LogType.AutoStart);
                    }

                    // true removes the entry stored under the assembly name and false removes the
                    // one under the executable's file name; the two differ when the executable has
                    // been renamed.
                    if (oldName == true)
                    {
                        // Passing false makes DeleteValue ignore a missing value, so removing an
                        // entry that is not there still returns true.
                        key.DeleteValue(_applicationOldName, false);
                    }
                    else
                    {
                        key.DeleteValue(_applicationName, false);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("取消自启动失败：" + ex.Message, Model.LogType.AutoStart);
                return false;
            }
        }

        /// <summary>
        /// Recovers the executable path from a Run command line; null or empty input is returned
        /// unchanged.
        /// </summary>
        private string ExtractExecutablePath(string registryValue)
        {
            if (string.IsNullOrEmpty(registryValue))
                return registryValue;

            // 更可靠的解析方法
            if (registryValue.StartsWith("\"") && registryValue.Contains("\" "))
            {
                // Searching from index 1 skips the opening quote, so this finds the closing quote
                // that comes before the arguments, e.g. "\"C:\A B\x.exe\" -autostart" yields C:\A
                // B\x.exe.
                int firstQuote = registryValue.IndexOf("\" ", 1);
                if (firstQuote > 0)
                {
                    return registryValue.Substring(1, firstQuote - 1);
                }
            }

            // 如果没有引号但包含空格，取空格前的部分
            if (registryValue.Contains(" "))
            {
                // An unquoted command such as "C:\x.exe -a" yields C:\x.exe.
                return registryValue.Split(' ')[0];
            }

            return registryValue;
        }

        /// <summary>
        /// 检查开机自启动是否已启用
        /// </summary>
        public bool IsAutoStartEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, false))
                {
                    if (key == null)
                        return false;

                    // The "as" cast gives null both for a missing value and for a value that is
                    // not a string.
                    var value = key.GetValue(_applicationName) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // 提取路径部分（去掉参数），比较是否相同
                        var pathInRegistry = ExtractExecutablePath(value);
                        // An ordinal, case-sensitive comparison; an entry that points to another
                        // copy of the program counts as not enabled.
                        var exists = pathInRegistry == _executablePath;
                        if (exists)
                            return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("检查开机自启动状态失败: " + ex.Message, Model.LogType.AutoStart);
                return false;
            }
        }
    }
}
