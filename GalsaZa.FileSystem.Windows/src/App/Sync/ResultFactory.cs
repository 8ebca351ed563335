using GalsaZa.FileSystem.Windows.Rpc.Proto;

namespace App.Sync
{
    /// <summary>
    /// This type has no members.
    /// </summary>
    internal class ResultFactory
    {
    }
}
