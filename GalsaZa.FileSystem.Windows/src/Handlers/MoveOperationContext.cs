using App.Sync;
using Contexts;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using static FileSystemAdapter.CloudFilterApi;

namespace Handlers
{
    /// <summary>
    /// Move context created from a platform callback.
    /// </summary>
    internal class MoveOperationContext : FileOperationContext, IWindowsMoveContext, IOperationContext
    {
        /// <summary>Creates an instance of the move context.</summary>
        internal MoveOperationContext(string sourcePath, string targetPath, CF_CALLBACK_INFO callbackInfo, EngineWindows engine, ItemRecord record, byte[] fileIdentityData = null) : base(callbackInfo, engine, record, fileIdentityData)
        {
            // The base constructor has already set the remote ID and properties from the record
            // and callback. Only the two move endpoints are stored here, as given.
            SourcePath = sourcePath;
            TargetPath = targetPath;
        }

        /// <inheritdoc/>
        public string SourcePath { get; private set; }

        /// <inheritdoc/>
        public string TargetPath { get; private set; }
    }
}
