/*
 * Formats a byte count with two decimals in the largest 1024-based unit that keeps the value at
 * least 1.
 */
namespace CalteTra.Utils
{
    public static class SizeUtil
    {
        /// <summary>
        /// 格式化文件大小
        /// </summary>
        public static string FormatSize(long size)
        {
            string[] units = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            int unitIndex = 0;
            double sizeInUnits = size;

            // 1536 is divided once to 1.5, giving "1.50 KB"; negative sizes are never divided.
            while (sizeInUnits >= 1024 && unitIndex < units.Length - 1)
            {
                sizeInUnits /= 1024;
                unitIndex++;
            }

            return $"{sizeInUnits:F2} {units[unitIndex]}";
        }
    }
}
