using System;
using System.IO;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// This class provides access to a virtual filesystem file, which can be accessed via a common System.IO.Stream object
    /// </summary>
    public class FsFileStream : Stream
    {
        /// <summary>
        /// This holds the position, length and access mode, and the class only forwards to it. It
        /// is set to null on dispose.
        /// </summary>
        private FsSyncFileStream _syncStream;

        internal FsFileStream(FsSyncFileStream syncStream)
        {
            _syncStream = syncStream;
        }
        
        /// <summary>
        /// Since we don't have write-caching we just pass this to the underlaying stream.
        /// </summary>
        public override void Flush()
        {
            _syncStream.Flush();
        }
        /// <summary>
        /// Seeking is not supported; use Position instead.
        /// </summary>
        /// <param name="offset">This parameter has no effect</param>
        /// <param name="origin">This parameter is has no effect.</param>
        public override long Seek(long offset, SeekOrigin origin)
        {
            // Positioning works only through the Position setter, which CanSeek returning false
            // does not rule out.
            throw new NotSupportedException();
        }
        /// <summary>
        /// Sets the file size
        /// </summary>
        /// <param name="value">The new file size in bytes</param>
        public override void SetLength(long value)
        {
            // File sizes are int internally, so values above int.MaxValue throw OverflowException.
            _syncStream.Length = checked((int)value);
        }

        /// <summary>
        /// Read a byte stream from the current position.
        /// The internal position is adapted after the read.
        /// </summary>
        /// <param name="buffer">The target byte array</param>
        /// <param name="offset">The start offset within buffer</param>
        /// <param name="count">The number of bytes to read</param>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return _syncStream.Read(buffer, offset, count);
        }
        /// <summary>
        /// Write a byte stream to the current position.
        /// The internal position is adapted to the new position after the write.
        /// </summary>
        /// <param name="buffer">The source byte array</param>
        /// <param name="offset">The start offset within buffer</param>
        /// <param name="count">The number of bytes to write</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _syncStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Returns whether the underlying file can be read
        /// </summary>
        public override bool CanRead
        {
            get { return _syncStream.CanRead; }
        }
        /// <summary>
        /// Seek is not supported
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }
        /// <summary>
        /// If the file is opened in writing mode, Write is supported
        /// </summary>
        public override bool CanWrite
        {
            get { return _syncStream.CanWrite; }
        }
        /// <summary>
        /// The length of the file in bytes
        /// </summary>
        public override long Length
        {
            get { return _syncStream.Length; }
        }
        /// <summary>
        /// Sets or returns the current position within the file.
        /// </summary>
        public override long Position
        {
            get { return _syncStream.Position; }
            // The same int limit as in SetLength applies here.
            set { _syncStream.Position = checked((int)value); }
        }

        /// <summary>
        /// Dispose all unmanaged resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The null check makes a second Dispose a no-op. With disposing false, the sync stream
            // is only dereferenced, not disposed.
            if (_syncStream != null)
            {
                if (disposing)
                {
                    _syncStream.Dispose();
                }
                _syncStream = null;
            }
        }

    }
}
