namespace FileSystemAdapter
{
    internal class LongPathString
    {
        /// <summary>
        /// The classic MAX_PATH limit; paths are prefixed regardless of length.
        /// </summary>
        public const int MaxPath = 260;
        public const string LongPathPrefix = @"\\?\";

        private readonly string value;

        public LongPathString(string value)
        {
            this.value = EnsureLongPathPrefix(value);
        }

        public string GetPath()
        {
            return this.value;
        }


        /// <summary>
        /// Path names have a maximum length of MAX_PATH characters, but can be up to 32767 characters with the "\\?\" prefix
        /// for use with APIs that use Unicode. The prefix is added to every path that does not start with it yet.
        /// </summary>
        /// <param name="path">Path to override.</param>
        /// <returns>Overridden path.</returns>
        /// <remarks>
        /// See:
        /// <br/>http://msdn.microsoft.com/en-us/library/aa365247(VS.85).aspx#maxpath
        /// </remarks>
        public static string EnsureLongPathPrefix(string path)
        {
            // Null and empty input are returned unchanged rather than turned into a bare prefix.
            if (string.IsNullOrEmpty(path)) return path;

            // The check ignores surrounding whitespace but the path is returned untrimmed. For
            // example "C:\a" becomes @"\\?\C:\a", while @"\\?\C:\a" is returned as is.
            if (path.Trim().StartsWith(LongPathPrefix)) return path;

            // A network path takes the UNC form: @"\\server\share" becomes @"\\?\UNC\server\share".
            if (path.StartsWith(@"\\")) return LongPathPrefix + "UNC" + path.Substring(1);

            return LongPathPrefix + path;
        }
        /// <summary>
        /// Throws NullReferenceException when the LongPathString is null.
        /// </summary>
        public static implicit operator string(LongPathString path) => path.GetPath();
        public static implicit operator LongPathString(string path) => new LongPathString(path);

        public override string ToString() => this.GetPath();
    }
}
