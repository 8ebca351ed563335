using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Additional item properties that are saved with the item's custom data.
    /// </summary>
    public interface IPropertiesDictionary : IDictionary<string, object>
    {
        Task TrySaveAsync(ICustomData localStorage, string userFileSystemPath, Engine engine, ILogger logger);
    }
}
