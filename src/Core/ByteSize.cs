namespace DiskWise.Core
{
    public static class ByteSize
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>Human-readable, e.g. "475 GB", "12.4 GB", "820 MB".</summary>
        public static string Format(long bytes)
        {
            // Negative input is clamped so the unit loop and format strings never see a negative
            // value.
            if (bytes < 0) bytes = 0;
            double value = bytes;
            int i = 0;
            // Stops at PB, so anything larger stays in PB with a value above 1024; e.g. 1,572,864
            // bytes divides twice to 1.5 and prints "1.5 MB".
            while (value >= 1024 && i < Units.Length - 1)
            {
                value /= 1024;
                i++;
            }
            // 0 decimals when >= 100, 1 decimal when >= 10, else 2 — keeps columns tidy.
            string s = value >= 100 ? value.ToString("0")
                     : value >= 10  ? value.ToString("0.#")
                     : value.ToString("0.##");
            return s + " " + Units[i];
        }

        /// <summary>Always-GB formatting (for big totals), e.g. "475.0".</summary>
        public static string Gb(long bytes) => (bytes / 1024.0 / 1024 / 1024).ToString("0.0");
    }
}
