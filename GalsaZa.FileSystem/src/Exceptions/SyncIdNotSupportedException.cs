/*
 * Exception with only a parameterless constructor, so it carries no custom message.
 */
using System;

namespace GalsaZa.FileSystem.Exceptions
{
    public class SyncIdNotSupportedException : Exception
    {
        public SyncIdNotSupportedException()
        {
        }
    }
}
