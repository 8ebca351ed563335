using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace Contexts
{
    /// <summary>
    /// Move context that keeps the source and target paths.
    /// </summary>
    class BasicMoveContext : WindowsOperationContextBase, IWindowsMoveContext
    {
        /// <inheritdoc/>
        public string SourcePath { get; private set; }

        /// <inheritdoc/>
        public string TargetPath { get; private set; }

        /// <summary>Creates a move context.</summary>
        ///<param name="remoteStorageItemId">ID of the remote storage item</param>
        ///<param name="properties">properties</param>
        /// <param name="sourcePath">source path</param>
        /// <param name="targetPath">target path</param>
        internal BasicMoveContext(byte[] remoteStorageItemId, string sourcePath, string targetPath, ICustomData properties) : base(remoteStorageItemId, properties)
        {
            // Unlike the callback-based move context, this keeps no callback, process, file ID or
            // size. Only the remote ID, properties and the two paths passed in are kept.
            SourcePath = sourcePath;
            TargetPath = targetPath;
        }
    }
}
