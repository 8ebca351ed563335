using aea;
using System;
using System.IO;
using GalsaZa.FileSystem;

namespace App.Sync
{
    /// <summary>
    /// Stores additional file system item properties.
    /// </summary>
    internal class ItemRecord
    {
        internal bool IsFile;
        internal FileSystemItemType ItemType;
        internal byte[] ExtraId;
        internal byte[] RemoteId = null;
        internal ulong? Version = null;
        internal string? Name = null;

        private ItemRecord()
        { }

        /// <summary>
        /// A file that is on the client must have a name and a length, or ArgumentException is
        /// thrown. Folders and files that are not on the client accept null for both.
        /// </summary>
        internal ItemRecord(FileSystemItemType itemType, byte[] remoteStorageItemId, byte[] eTag, bool isOnClient, ulong? length = null, string? name = null)
        {
            // Name and length are mandatory for a file on the client.
            if (itemType == FileSystemItemType.File && isOnClient == true)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException(LocalizedStrings.q());
                }

                if (!length.HasValue)
                {
                    throw new ArgumentException(LocalizedStrings.R() + name + LocalizedStrings.r());
                }
            }
            // The on-client flag is always false for folders.
            this.IsFile = itemType == FileSystemItemType.Folder ? false : isOnClient;
            this.ItemType = itemType;
            this.RemoteId = remoteStorageItemId;
            this.ExtraId = eTag;
            this.Version = length;
            this.Name = name;
        }

        /// <summary>
        /// Creates new file system item internal metadata.
        /// </summary>
        internal static ItemRecord CreateFromMetadata(IMetadata metadata, bool isOnClient, ulong? length = null)
        {
            // Any metadata that is not IFileMetadata is treated as a folder.
            FileSystemItemType itemType = metadata is IFileMetadata ? FileSystemItemType.File : FileSystemItemType.Folder;
            byte[] remoteStorageItemId = metadata.RemoteStorageItemId;
            // Records built from metadata never carry an eTag.
            byte[]? eTag = null;

            return new ItemRecord(itemType, remoteStorageItemId, eTag, isOnClient, length, metadata.Name);
        }

        internal static ItemRecord CreateFromMetadataVersion(IMetadata metadata, bool isOnClient, ulong? length)
        {
            return CreateFromMetadata(metadata, isOnClient, length);
        }


        internal static ItemRecord CreateFromMetadataDefault(IMetadata metadata, bool isOnClient)
        {
            return CreateFromMetadata(metadata, isOnClient, default);
        }


        /// <summary>
        /// Serializes the record.
        /// </summary>
        internal byte[] Serialize()
        {
            using (MemoryStream outputMemoryStream = new MemoryStream())
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(outputMemoryStream))
                {
                    // Version.
                    binaryWriter.Write(FormatVersion);

                    // isOnClient.
                    binaryWriter.Write(this.IsFile);

                    // itemType.
                    binaryWriter.Write(Convert.ToBoolean(ItemType)); // Cast as bool to store as single byte.


                    // remoteStorageItemId.
                    binaryWriter.Write(RemoteId != null);
                    if (RemoteId != null)
                    {
                        binaryWriter.Write(RemoteId.Length);
                        binaryWriter.Write(RemoteId);
                    }

                    // eTag.
                    binaryWriter.Write(ExtraId != null);
                    if (ExtraId != null)
                    {
                        binaryWriter.Write(ExtraId.Length);
                        binaryWriter.Write(ExtraId);
                    }

                    // The length and the name are written only for files. Name must not be null
                    // here, or BinaryWriter.Write(string) throws.
                    if (ItemType == FileSystemItemType.File)
                    {
                        binaryWriter.Write(Version.HasValue);
                        if (Version.HasValue)
                            binaryWriter.Write(Version.Value);

                        binaryWriter.Write(Name);
                    }
                }

                // The result is padded with zeros to at least BlockSize bytes. Records longer than
                // that are left at their own length.
                return ExpandToBlockSize(outputMemoryStream.ToArray());
            }
        }


        /// <summary>
        /// Read placeholder attributes from the stream.
        /// </summary>
        /// <param name="inputMemoryStream">Stream to read from.</param>
        /// <param name="onServerCheck">Whether to check if file remains on client when it exists on the server.</param>
        public static ItemRecord Deserialize(byte[] inputMemoryStream, bool onServerCheck)
        {
            // Reading has to follow the field order used in Serialize exactly. The zero padding
            // after the last field is never read.
            if (inputMemoryStream == null)
                throw new ArgumentNullException(LocalizedStrings.p());

            ItemRecord placeholderAttributes = new ItemRecord();

            using (MemoryStream memoryStream = new MemoryStream(inputMemoryStream))
            {
                using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                {
                    // Version.
                    byte version = binaryReader.ReadByte();
                    ValidateVersion(version);

                    placeholderAttributes.IsFile = binaryReader.ReadBoolean();

                    placeholderAttributes.ItemType = (FileSystemItemType)Convert.ToInt32(binaryReader.ReadBoolean());

                    placeholderAttributes.RemoteId = binaryReader.ReadBoolean() ? binaryReader.ReadBytes(binaryReader.ReadInt32()) : null;

                    placeholderAttributes.ExtraId = binaryReader.ReadBoolean() ? binaryReader.ReadBytes(binaryReader.ReadInt32()) : null;

                    if (placeholderAttributes.ItemType == FileSystemItemType.File)
                    {
                        // With onServerCheck set, a file record that is not marked as on the
                        // client is rejected.
                        if (onServerCheck && !placeholderAttributes.IsFile)
                            throw new InvalidDataException(LocalizedStrings.S());

                        if (binaryReader.ReadBoolean())
                            placeholderAttributes.Version = binaryReader.ReadUInt64();
                        else
                            placeholderAttributes.Version = null;

                        placeholderAttributes.Name = binaryReader.ReadString();
                    }
                }
            }

            return placeholderAttributes;
        }

        private static byte[] ExpandToBlockSize(byte[] inputBuffer)
        {
            // For example, a 40-byte record becomes 4096 bytes, with the last 4056 bytes set to
            // zero.
            if (inputBuffer.Length < BlockSize)
            {
                byte[] outputBuffer = new byte[BlockSize];
                Array.Copy(inputBuffer, outputBuffer, inputBuffer.Length);
                return outputBuffer;
            }

            return inputBuffer;
        }

        /// <summary>
        /// Check file system attributes version.
        /// </summary>
        /// <param name="version"></param>
        internal static void ValidateVersion(byte version)
        {
            string fileName = LocalizedStrings.s();
            // Only the exact current format is accepted. Records in any other version make the
            // read fail with InvalidDataException.
            if (version != FormatVersion)
                throw new InvalidDataException(string.Format(LocalizedStrings.T(), version, FormatVersion, fileName));
        }

        /// <summary>
        /// Current version.
        /// </summary>
        internal static readonly byte FormatVersion = 6;

        /// <summary>
        /// Size of the block.
        /// </summary>
        internal static readonly int BlockSize = 4096;
    }
}
