using System;

namespace GalsaZa.FileSystem.Extensions
{
    public static class PathExtensions
    {
        public static string EllipsisAtStart(this string path, int maxCharsToShow, char kindOfSlashUsed)
        {
            string result = path;
            // Chunk the start of the string in case it is slimmer than maxCharsToShow
            if (result.Length <= maxCharsToShow)
                return result;
            // The cut starts at the first slash inside the last maxCharsToShow characters, so
            // "a/bb/cc/ddd" with 8 gives "…/cc/ddd". With no slash there, it keeps the plain tail.
            int chunkStart = result.IndexOf(kindOfSlashUsed, result.Length - maxCharsToShow);
            result = '\u2026' + (chunkStart == -1 ? result.Substring(result.Length - maxCharsToShow) : result.Substring(chunkStart));
            return result;
        }
    }
}
