/*
 * Formats a signed byte count as a rounded size with a binary unit suffix.
 */
using System;

namespace GalsaZa.FileSystem.Extensions
{
    public static class BytesExtensions
    {
        static string[] suffix = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };

        public static string FormatBytes(this long length)
        {
            if (length == 0) return "0" + suffix[0];

            long bytes = Math.Abs(length);
            // The power of 1024 picks the suffix. For example, 1536 gives place 1, and 1.5 rounds
            // to 2, giving "2 KB".
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            // Values below GB show whole numbers; GB and above show one decimal.
            int decimalPlaces = place < 3 ? 0 : 1;

            double num = Math.Round(bytes / Math.Pow(1024, place), decimalPlaces);

            return (Math.Sign(length) * num).ToString() + suffix[place];
        }
    }
}
