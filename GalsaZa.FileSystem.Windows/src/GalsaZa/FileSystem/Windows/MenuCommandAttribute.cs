using System;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Attribute defines the class that implements <see cref="IMenuCommand"/> for Explorer context menu. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class MenuCommandAttribute : Attribute
    {
        /// <summary>
        /// Class that implements <see cref="IMenuCommand"/> for Explorer context menu.
        /// </summary>
        public Type CommandType { get; }


        /// <summary>
        /// Defines the class that implements <see cref="IMenuCommand"/> for Explorer context menu.
        /// </summary>
        /// <param name="commandType"></param>
        public MenuCommandAttribute(Type commandType)
        {
            // No check is made that commandType actually implements IMenuCommand.
            this.CommandType = commandType;
        }

    }
}
