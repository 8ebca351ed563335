/*
 * Adds to an operation the item record it acts on and a total byte count, each held in a private
 * field.
 */
namespace App.Sync
{
    internal class ItemOperation : GalsaZa.FileSystem.Operation
    {
        private ulong totalBytes;

        private ItemRecord item;

        internal ulong GetTotalBytes() => totalBytes;

        internal void SetTotalBytes(ulong value) => totalBytes = value;

        internal ItemRecord GetItem() => item;

        internal void SetItem(ItemRecord value) => item = value;
    }
}
