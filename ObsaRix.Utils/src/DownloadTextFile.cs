/*
 * Reads a .txt list of download links, one per line, and returns the trimmed, non-blank lines
 * after each one passes the caller's validate check. The bytes are decoded by their byte order
 * mark if one is present, otherwise as strict UTF-8, and finally as code page 54936. Any broken
 * rule throws InvalidOperationException with a message for the user.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObsaRix.Utils
{
    public static class DownloadTextFile
    {
        public static string[] ReadAddresses(string path, Func<string, bool> validate)
        {
            // The extension is checked before the file is opened, so a wrong type is rejected
            // without reading it.
            if (!string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("仅支持.txt文件。");
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The 2 MB cap (2,097,152 bytes) also keeps the checked int cast below from
            // overflowing.
            if (stream.Length > 2 * 1024 * 1024)
            {
                throw new InvalidOperationException("TXT文件不能超过2MB。");
            }

            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            string text;
            // A UTF-16 byte order mark is skipped by decoding from offset 2; both decoders throw
            // on invalid bytes.
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            {
                text = new UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2);
            }
            else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                text = new UnicodeEncoding(true, true, true).GetString(bytes, 2, bytes.Length - 2);
            }
            else
            {
                try
                {
                    // Strict UTF-8 throws on an invalid sequence, which triggers the fallback. If
                    // the fallback also fails, its exception reaches the caller, and a UTF-8 byte
                    // order mark is removed by TrimStart below.
                    text = new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    text = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
                }
            }

            // CRLF is replaced before a lone CR, so Windows line breaks don't create extra blank
            // lines.
            var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var result = new List<string>();
            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (!validate(line))
                {
                    // The line number is 1-based and counts blank lines, so it matches the line an
                    // editor shows.
                    throw new InvalidOperationException($"第{index + 1}行不是有效下载链接，请修改TXT后重新上传。");
                }

                result.Add(line);
                // Checked after adding, so 200 valid lines pass and the 201st throws; an invalid
                // line is reported before the limit.
                if (result.Count > 200)
                {
                    throw new InvalidOperationException("每次最多添加200条链接，请拆分TXT。");
                }
            }

            if (result.Count == 0)
            {
                throw new InvalidOperationException("TXT中没有下载链接。");
            }

            return result.ToArray();
        }
    }
}
