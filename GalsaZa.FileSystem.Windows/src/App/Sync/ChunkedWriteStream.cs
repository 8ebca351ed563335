/*
 * Turns Stream writes into ReturnDataAsync calls whose lengths are multiples of 4096 bytes, except
 * the write that reaches Length. Only WriteAsync is supported. Bytes past the last full block are
 * kept in m_remainder and placed in front of the next write. Position grows only by bytes actually
 * sent, so it is always the file offset of the next block.
 */
using GalsaZa.FileSystem;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Sync
{
    /// <summary>
    /// Write-only stream that passes written data to the file system in blocks aligned to 4 KB.
    /// </summary>
    internal class ChunkedWriteStream : Stream
    {
        private readonly ITransferDataResultContext m_resultContext;
        private const int BlockSize = 4096;
        private readonly long m_length;
        /// <summary>
        /// Bytes held back from the previous write. The kept part is always shorter than BlockSize.
        /// </summary>
        private byte[] m_remainder = new byte[0];

        /// <summary>
        /// Position starts at the file offset where the first block will be sent.
        /// </summary>
        internal ChunkedWriteStream(long position, long requiredLength, long length, ITransferDataResultContext resultContext)
        {
            Position = position;
            m_length = length;
            m_resultContext = resultContext;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => m_length;

        public override long Position { get; set; }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // The data is copied into a new array when bytes are held back or offset is non-zero,
            // so the buffer passed on always starts at index 0.
            if (m_remainder.Any() || offset != 0)
            {
                byte[] combined = new byte[m_remainder.Length + count];
                Buffer.BlockCopy(m_remainder, 0, combined, 0, m_remainder.Length);
                Buffer.BlockCopy(buffer, offset, combined, m_remainder.Length, count);
                buffer = combined;
                count = buffer.Length;
            }

            // Example with Length 10000 and Position 0: a 5000-byte write sends 4096 bytes and
            // keeps 904. A later 5000-byte write combines to 5904, reaches 10000 and goes to the
            // else branch.
            if (Position + count < Length)
            {
                int remainderLength = count % BlockSize;
                int alignedLength = count - remainderLength;
                if (alignedLength > 0)
                {
                    await m_resultContext.ReturnDataAsync(buffer, Position, alignedLength);
                    Position = Position + alignedLength;
                }

                m_remainder = new byte[remainderLength];
                Buffer.BlockCopy(buffer, alignedLength, m_remainder, 0, remainderLength);
            }
            else
            {
                // The final write is sent whole, whatever its size, and this ends the data.
                await m_resultContext.ReturnDataAsync(buffer, Position, count);
                Position = Position + count;
            }
        }

        /// <summary>
        /// Synchronous writes are not supported, so callers must use WriteAsync.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
