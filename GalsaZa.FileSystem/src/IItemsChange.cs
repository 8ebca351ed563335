/*
 * Read-only description of one notification: when it fired, its outcome, direction, operation type
 * and source, the affected items with their parent, and the operation and result contexts.
 */
namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Contains information about a notification from user file system.
    /// </summary>
    public interface IItemsChange
    {       
        NotificationTime NotificationTime { get; }

        /// <summary>
        /// Outcome of the operation this notification reports.
        /// </summary>
        OperationResult Result { get; }

        SyncDirection Direction { get; }

        OperationType OperationType { get; }

        OperationSource Source { get; }

        ChangeEventItem[] Items { get; }

        string ComponentName { get; }

        byte[] RemoteStorageItemID { get; }

        IOperationContext OperationContext { get; }

        IResultContextBase ResultContext { get; }

        ChangeEventItem Parent { get; }
    }
}
