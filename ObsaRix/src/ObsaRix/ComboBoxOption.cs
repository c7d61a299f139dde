/*
 * Holds one list entry: Content is the text shown to the user and Tag is the value kept behind it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using ObsaRix.Utils;
using CalteTra.DAL;

namespace ObsaRix
{
    public class ComboBoxOption { 
        public string Content { get; set; } = default!; 
        public string Tag { get; set; } = default!; // 视为 API 模型字符串
    }
}
