namespace App.Sync
{
    /// <summary>
    /// File ID of an item together with the serial number of its volume.
    /// </summary>
    internal class FileIdentity
    {
        internal FileIdentity(ulong fileId, ulong volumeSerialNumber)
        {
            Id = fileId;
            VolumeSerialNumber = volumeSerialNumber;
        }

        /// <summary>File ID, as opened by OpenFileById.</summary>
        internal ulong Id { get; }

        /// <summary>Serial number of the volume that holds the item.</summary>
        internal ulong VolumeSerialNumber { get; }
    }
}
