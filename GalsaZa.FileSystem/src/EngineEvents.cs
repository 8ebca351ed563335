using System;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Data of an engine message event.
    /// </summary>
    public class EngineMessageEventArgs : EventArgs
    {
        /// <summary>Message text.</summary>
        public string Message { get; }

        /// <summary>Source path of the item the message is about.</summary>
        public string SourcePath { get; }

        /// <summary>Target path of the item the message is about.</summary>
        public string TargetPath { get; }

        /// <summary>Name of the component that sent the message.</summary>
        public string ComponentName { get; }

        public EngineMessageEventArgs(string message, string sourcePath, string targetPath, string componentName)
        {
            Message = message;
            SourcePath = sourcePath;
            TargetPath = targetPath;
            ComponentName = componentName;
        }
    }

    /// <summary>
    /// Data of an engine error event.
    /// </summary>
    public class EngineErrorEventArgs : EngineMessageEventArgs
    {
        /// <summary>Exception that caused the error.</summary>
        public Exception Exception { get; }

        public EngineErrorEventArgs(string message, string sourcePath, string targetPath, string componentName, Exception exception)
            : base(message, sourcePath, targetPath, componentName)
        {
            Exception = exception;
        }
    }

    /// <summary>
    /// Data of a property change.
    /// </summary>
    public class PropertyChangeEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Represents a method that handles property changes.
    /// </summary>
    public delegate void PropertyChangeEventHandler(object sender, PropertyChangeEventArgs e);
}
