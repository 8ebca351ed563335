namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Cloud file NTSTATUS code reported to the platform.
    /// </summary>
    public struct CloudFileStatus
    {
        /// <summary>The request was not successful.</summary>
        public static readonly CloudFileStatus STATUS_CLOUD_FILE_UNSUCCESSFUL = new CloudFileStatus(0xC000CF12);

        /// <summary>The cloud operation was not completed before the authentication failed.</summary>
        public static readonly CloudFileStatus STATUS_CLOUD_FILE_AUTHENTICATION_FAILED = new CloudFileStatus(0xC000CF0F);

        /// <summary>
        /// NTSTATUS code.
        /// </summary>
        public uint Code { get; }

        /// <summary>
        /// Creates a status with the specified NTSTATUS code.
        /// </summary>
        public CloudFileStatus(uint code)
        {
            Code = code;
        }

        public static explicit operator uint(CloudFileStatus status) => status.Code;
    }
}
