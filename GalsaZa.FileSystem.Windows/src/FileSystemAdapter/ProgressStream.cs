/*
 * Wraps a readable stream so that every read also reports progress. Each Read or ReadAsync reads
 * from the inner stream first. It then adds the bytes read to the shared progress arguments, sets
 * their Length to the total given at construction, and awaits the engine's progress callback
 * before returning the count. The constructor resets the progress position to zero, so the
 * arguments track only the reads made through this stream. Writing and flushing throw, and
 * disposing also disposes the inner stream, once.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace FileSystemAdapter
{
    /// <summary>
    /// 委托数据流基类，用于包装底层流并处理进度更新
    /// </summary>
    internal class ProgressStream : Stream
    {
        private GalsaZa.FileSystem.Windows.EngineWindows engine;
        private Stream innerStream;
        /// <summary>
        /// The caller-supplied total that each progress report carries as Length; it is independent
        /// of the inner stream's own Length.
        /// </summary>
        private long totalLength;
        private GalsaZa.FileSystem.Windows.ItemsChangeProgressEventArgs progressArgs;

        protected GalsaZa.FileSystem.Windows.EngineWindows GetEngine() => this.engine;

        protected Stream GetInnerStream() => this.innerStream;

        protected long GetTotalLength() => this.totalLength;

        protected GalsaZa.FileSystem.Windows.ItemsChangeProgressEventArgs GetProgressArgs() => this.progressArgs;

        private bool disposed = false;
        /// <summary>
        /// 初始化 ProgressStream
        /// </summary>
        public ProgressStream(Stream stream, long bytesTotal, GalsaZa.FileSystem.Windows.ItemsChangeProgressEventArgs progress, GalsaZa.FileSystem.Windows.EngineWindows engine)
        {
            this.engine = engine;
            this.innerStream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.totalLength = bytesTotal;
            this.progressArgs = progress ?? throw new ArgumentNullException(nameof(progress));
            // 在构造函数中初始化进度对象
            this.progressArgs.Position = 0;
        }

        public override bool CanRead => this.innerStream.CanRead;
        public override bool CanSeek => this.innerStream.CanSeek;
        /// <summary>
        /// Reports false to match Write and WriteAsync, which always throw.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Comes from the inner stream and can differ from the total reported in progress.
        /// </summary>
        public override long Length => this.innerStream.Length;
        public override long Position
        {
            get => this.innerStream.Position;
            // Moving the position here or through Seek leaves the progress position unchanged,
            // because progress counts bytes read, not the offset: seeking back and rereading 100
            // bytes adds another 100.
            set => this.innerStream.Position = value;
        }

        public override long Seek(long offset, SeekOrigin direction) => this.innerStream.Seek(offset, direction);
        public override void SetLength(long length) => this.innerStream.SetLength(length);

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            int bytesRead = await this.innerStream.ReadAsync(buffer, offset, count, cancellationToken);
            // Reports the actual count after the read completes; at end of stream this is 0, so
            // the position stays the same but the callback still fires.
            await ReportProgressAsync(bytesRead); // 进度回调
            return bytesRead;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = this.innerStream.Read(buffer, offset, count);
            // The synchronous path blocks on the same report, so the callback has finished before
            // the bytes are returned.
            ReportProgressAsync(bytesRead).GetAwaiter().GetResult();
            return bytesRead;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <inheritdoc />
        public override void Flush() => throw new NotSupportedException();

        /// <inheritdoc />
        public override Task FlushAsync(System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls no-ops, so the inner stream is disposed only once.
            if (this.disposed)
                return;

            if (disposing)
            {
                // 释放底层流
                this.innerStream.Dispose();
            }
            base.Dispose(disposing);

            this.disposed = true;
        }
        private async Task ReportProgressAsync(int bytesRead)
        {
            // With a total of 1000 and reads of 400, 400 and 200, the reports carry positions 400,
            // 800 and 1000, each with Length 1000.
            this.progressArgs.Position += bytesRead;
            this.progressArgs.Length = this.totalLength;

            // 调用引擎进度回调
            await this.engine.OnItemsProgressAsync(this.progressArgs);
        }
    }
}
