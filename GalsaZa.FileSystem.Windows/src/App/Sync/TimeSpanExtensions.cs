using System;

namespace App.Sync
{
    /// <summary>
    /// Extensions for <c>TimeSpan</c>.
    /// </summary>
    internal static class TimeSpanExtensions
    {
        /// <summary>
        /// Formats TimeSpan for debugging.
        /// </summary>
        internal static string ToFormattedString(this TimeSpan timeSpan)
        {
            // Hours wrap beyond a day; the days part of the span is not shown.
            return timeSpan.ToString(@"hh\:mm\:ss\.fff");
        }
    }
}
