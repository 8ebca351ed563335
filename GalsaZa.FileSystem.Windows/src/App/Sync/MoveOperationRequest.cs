/*
 * Holds the data of a move request: the item record, source and target paths, a position, a
 * timestamp and an optional length, each read and written through paired get and set methods with
 * no checks.
 */
namespace App.Sync
{
    internal class MoveOperationRequest : GalsaZa.FileSystem.MoveOperation
    {
        private ItemRecord item;
        /// <summary>
        /// Nullable, so an unknown length stays distinct from zero.
        /// </summary>
        private ulong? length;
        private string sourcePath;
        private ulong position;
        private string targetPath;
        private ulong timestamp;

        public ItemRecord GetItem() => item;
        public void SetItem(ItemRecord value) => item = value;

        public ulong? GetLength() => length;
        public void SetLength(ulong? value) => length = value;

        public string GetSourcePath() => sourcePath;
        public void SetSourcePath(string value) => sourcePath = value;

        public ulong GetPosition() => position;
        public void SetPosition(ulong value) => position = value;

        public string GetTargetPath() => targetPath;
        public void SetTargetPath(string value) => targetPath = value;

        public ulong GetTimestamp() => timestamp;
        public void SetTimestamp(ulong value) => timestamp = value;
    }
}
