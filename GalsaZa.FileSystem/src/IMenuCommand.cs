using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Custom menu command.
    /// </summary>
    public interface IMenuCommand
    {
        /// <summary>
        /// The implementation of IMenuCommand overrides this method to perform actions on the remote storage when the user clicks on the menu item.
        /// </summary>
        /// <param name="filesPath">Files full path.</param>
        /// <param name="remoteStorageItemIds">Remote storage item IDs.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task InvokeAsync(IEnumerable<string> filesPath, IEnumerable<byte[]> remoteStorageItemIds = null, System.Threading.CancellationToken cancellationToken = default);
    }
}
