using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Synchronization
{
    /// <summary>
    /// Changes of a collection since a sync token.
    /// </summary>
    public interface IChanges
    {
        /// <summary>Token to ask for the next changes with.</summary>
        string NewSyncToken { get; }
    }

    /// <summary>
    /// Remote collection that reports its changes by sync token.
    /// </summary>
    public interface ISynchronizationCollection
    {
        /// <summary>
        /// Returns the changes since <paramref name="syncToken"/>; a null token asks for the current token.
        /// </summary>
        Task<IChanges> GetChangesAsync(string syncToken, bool deep, long? limit, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Names used to store sync-id state.
    /// </summary>
    public static class SyncIdSchema
    {
        /// <summary>Root property that holds the sync token.</summary>
        public const string PROPERTY_KEY = "SyncToken";
    }
}
