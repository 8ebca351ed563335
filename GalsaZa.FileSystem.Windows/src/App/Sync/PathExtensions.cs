using System.IO;

using FileSystemAdapter;
using aea;

namespace App.Sync
{
    /// <summary>
    /// Extensions for Cloud Files request data.
    /// </summary>
    internal static class PathExtensions
    {
        /// <summary>
        /// Returns the full local path of the item the request is for.
        /// </summary>
        /// <param name="requestInfo">Request data.</param>
        /// <returns>Full path.</returns>
        public static string GetLocalPath(this CloudFilterApi.CF_CALLBACK_INFO requestInfo)
        {
            // The root is built from the volume name and the separator through the localized
            // format, and the normalized path is then joined under it.
            return NativeFileHelper.CombinePath(requestInfo.NormalizedPath, string.Format(LocalizedStrings.RootPathFormat(), requestInfo.VolumeDosName, Path.DirectorySeparatorChar));
        }
    }
}
