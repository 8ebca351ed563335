/*
 * Converts between user file system paths and remote storage URIs, in both directions.
 */
using System.Data.Common;

namespace GalsaZa.FileSystem
{
    public interface IMapping
    {
        string MapPath(string userFileSystemPath);

        string ReverseMapPath(string remoteStorageUri);
    }
}
