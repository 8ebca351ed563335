using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Provides a mechanism to raise events and output log messages.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Gets the component name set by a factory in last call to CreateLogger for the current instance.
        /// </summary>
        /// <value>The name of the component set by a factory in last call to CreateLogger for the current instance..</value>
        string ComponentName { get; }

        /// <summary>
        /// Creates logger with specified component name.
        /// Sets ComponentName property to the value provided with componentName argument.
        /// </summary>
        /// <param name="componentName">Usually component class name. Must be not null.</param>
        /// <returns>New instance of logger that passes all events to the current log manager explaining the origin
        /// of every event by filling ComponentName property.</returns>
        ILogger CreateLogger(string componentName);

        /// <summary>
        /// Signals that an error has occurred in a component of the user file system.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="sourcePath">Source user file system path of the file that the operation is performed on.</param>
        /// <param name="targetPath">Target user file system path of the file that the operation is performed on.</param>
        /// <param name="ex">Exception that caused the error.</param>
        /// <param name="operationContext">Operation context. Passed to file system filters. May be null.</param>
        /// <param name="metadata">File system item metadata from the remote storage provider.</param>
        void LogError(string message, string sourcePath = null, string targetPath = null, Exception ex = null,
            IOperationContext operationContext = null, IMetadata metadata = null, [CallerLineNumber] int callerLineNumber = 0,
            [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null);

        /// <summary>
        /// Signals that an action has happened in a component of the user file system.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="sourcePath">Source user file system path of the file that the operation is performed on.</param>
        /// <param name="targetPath">Target user file system path of the file that the operation is performed on.</param>
        /// <param name="operationContext">Operation context. Passed to file system filters. May be null.</param>
        /// <param name="metadata">File system item metadata from the remote storage provider.</param>
        void LogMessage(string message, string sourcePath = null, string targetPath = null,
            IOperationContext operationContext = null, IMetadata metadata = null, [CallerLineNumber] int callerLineNumber = 0,
            [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null);
        
        /// <summary>
        /// Signals that a debug massage has appeared in a component. Raised in debug mode only.
        /// </summary>
        /// <param name="message">Debug message.</param>
        /// <param name="sourcePath">Source user file system path of the file that the operation is performed on.</param>
        /// <param name="targetPath">Target user file system path of the file that the operation is performed on.</param>
        /// <param name="operationContext">Operation context. Passed to file system filters. May be null.</param>
        /// <param name="metadata">File system item metadata from the remote storage provider.</param>
        void LogDebug(string message, string sourcePath = null, string targetPath = null,
            IOperationContext operationContext = null, IMetadata metadata = null, [CallerLineNumber] int callerLineNumber = 0,
            [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null);
    }
}
