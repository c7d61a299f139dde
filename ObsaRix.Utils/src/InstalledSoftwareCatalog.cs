/*
 * Collects the display names of installed programs from the Uninstall registry keys of both the
 * current user and the local machine. On a 64-bit OS it reads both registry views. Names are
 * trimmed, deduplicated while ignoring case and returned sorted by current culture. Keys that
 * cannot be read for access or I/O reasons are skipped silently, one view or one entry at a time.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ObsaRix.Utils
{
    public static class InstalledSoftwareCatalog
    {
        public static List<string> GetSoftwareNames()
        {
            // The case-insensitive set keeps a program once even if several hives or views list
            // it, with the casing seen first.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // On 64-bit Windows, 32-bit installers register under the 32-bit view, so both views
            // are read; a 32-bit OS has only that view.
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };

            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (var view in views)
                {
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                        using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
                        if (uninstall == null)
                        {
                            continue;
                        }

                        foreach (var subKeyName in uninstall.GetSubKeyNames())
                        {
                            try
                            {
                                using var appKey = uninstall.OpenSubKey(subKeyName, false);
                                // Entries that mark SystemComponent as the integer 1 are skipped;
                                // the flag is ignored if it is stored as another type.
                                if (appKey == null || appKey.GetValue("SystemComponent") is int systemComponent && systemComponent == 1)
                                {
                                    continue;
                                }

                                // Non-string or blank DisplayName values are dropped, so entries
                                // without a readable name add nothing.
                                var displayName = (appKey.GetValue("DisplayName") as string)?.Trim();
                                if (!string.IsNullOrWhiteSpace(displayName))
                                {
                                    names.Add(displayName);
                                }
                            }
                            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                            {
                            }
                        }
                    }
                    catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                    }
                }
            }

            return names.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
