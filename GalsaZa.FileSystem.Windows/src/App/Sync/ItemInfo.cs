/*
 * Holds a file or folder's type, name, size and timestamp, and writes it to or reads it from a
 * stream as a binary record with a fixed field order. The record is a format version, the item
 * type as a 32-bit integer, the timestamp and size as unsigned 64-bit values, and then the name as
 * a length-prefixed string. CreateFolder and CreateFile differ only in the item type they set.
 * ReadFrom reads the fields back in the same order that WriteTo writes them.
 */
using System;
using System.IO;
using GalsaZa.FileSystem;

namespace App.Sync
{
    internal class ItemInfo
    {
        public FileSystemItemType ItemType { get; set; }

        public string Name { get; set; }

        public ulong Size { get; set; } = 0;

        public ulong Timestamp { get; set; } = 0;

        public ItemInfo()
        {

        }

        public ItemInfo(FileSystemItemType itemType, ulong timestamp, ulong size, string name)
        {
            this.ItemType = itemType;
            this.Timestamp = timestamp;
            this.Size = size;
            this.Name = name;
        }

        public static ItemInfo CreateFolder(ulong timestamp, ulong size, string name)
        {
            var entity = new ItemInfo();
            entity.ItemType = FileSystemItemType.Folder;
            entity.Timestamp = timestamp;
            entity.Size = size;
            entity.Name = name;
            return entity;
        }

        public static ItemInfo CreateFile(ulong timestamp, ulong size, string name)
        {
            var entity = new ItemInfo();
            entity.ItemType = FileSystemItemType.File;
            entity.Timestamp = timestamp;
            entity.Size = size;
            entity.Name = name;
            return entity;
        }


        public void WriteTo(Stream outputMemoryStream)
        {
            // Disposing the writer also closes the stream passed in, so the caller can't write
            // more to it afterwards, though a MemoryStream's ToArray still returns its contents.
            using (BinaryWriter binaryWriter = new BinaryWriter(outputMemoryStream))
            {
                binaryWriter.Write(ItemRecord.FormatVersion);
                binaryWriter.Write((Int32)this.ItemType);
                binaryWriter.Write(this.Timestamp);
                binaryWriter.Write(this.Size);
                // BinaryWriter puts the UTF-8 byte length of the string in front of it as a 7-bit
                // encoded integer, and a null Name throws ArgumentNullException.
                binaryWriter.Write(this.Name);
            }
        }

        public static ItemInfo ReadFrom(Stream inputMemoryStream)
        {

            // As in WriteTo, disposing the reader closes the input stream.
            using (BinaryReader binaryReader = new BinaryReader(inputMemoryStream))

            {

                // The version is read as one byte so that the fields after it line up.
                byte version = binaryReader.ReadByte();
                var entity = new ItemInfo();
                entity.ItemType = (FileSystemItemType)binaryReader.ReadInt32();
                entity.Timestamp = binaryReader.ReadUInt64();
                entity.Size = binaryReader.ReadUInt64();
                entity.Name = binaryReader.ReadString();

                return entity;
            }

        }
    }
}
