using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Contexts;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// The stream class that controls the concurrency issues for virtual file.
    /// </summary>
    [Synchronization]
    internal class FsSyncFileStream : ContextBoundObject, IDisposable
    {
        /// <summary>
        /// Creates the new FsSyncFileStream.
        /// </summary>
        /// <param name="physicalStream">The physical stream wrapped by this class.</param>
        /// <param name="fileInfo">The file info.</param>
        /// <param name="fileTable">The file table.</param>
        /// <param name="isForWriting">True, if the stream should be opened for writing.</param>
        public FsSyncFileStream(Stream physicalStream, FsInternalFileInfo fileInfo, FsFileTable fileTable, bool isForWriting)
        {
            // Fields are assigned only after the lock is taken, so if this throws, the finalizer
            // sees a null _physicalStream and does nothing.
            if (!fileInfo.Block(isForWriting))
                throw new UnauthorizedAccessException("The file is already open");
            _physicalStream = physicalStream;
            _fileInfo = fileInfo;
            _fileTable = fileTable;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="FsSyncFileStream"/> class.
        /// </summary>
        ~FsSyncFileStream()
        {
            // The finalizer passes false, so Unblock is not called here; releasing the file's open
            // flags needs an explicit Dispose.
            Dispose(false);
        }

        #region Stream members

        /// <summary>
        /// Clears all buffers for this stream and causes any buffered
        /// data to be written to the underlying device.
        /// </summary>
        public void Flush()
        {
            _physicalStream.Flush();
        }

        /// <summary>
        /// Reads a sequence of bytes from the current stream and advances
        /// the position within the stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">An array of bytes. When this method returns, 
        /// the buffer contains the specified byte array with the values between
        /// offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which 
        /// to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
        /// <returns>
        /// The total number of bytes read into the buffer.
        /// This can be less than the number of bytes requested
        /// if that many bytes are not currently available,
        /// or zero (0) if the end of the stream has been reached.
        /// </returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (!_fileInfo.IsOpenForReading)
            {
                throw new NotSupportedException("The stream does not support reading.");
            }
            // Limits the read to the file's own bytes, so it never runs into the reserved gap or
            // the next file's data. Example: Length 100, Position 90, count 50 gives count 10.
            if (count > Length - Position)
            {
                count = Length - Position;
            }
            // Physical offset = data area start + file start + position. Example: 0x20000 (131072)
            // + 2048 + 10 = 133130.
            _physicalStream.Position = _fileTable.DataStartOffset + _fileInfo.Start + Position;
            // Position advances by the bytes actually read, which can be fewer than count.
            int numberOfBytesRead = _physicalStream.Read(buffer, offset, count);
            Position += numberOfBytesRead;
            return numberOfBytesRead;
        }

        /// <summary>
        /// Writes a sequence of bytes to the current
        /// stream and advances the current position within this stream by the number of
        /// bytes written.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!_fileInfo.IsOpenForWriting)
            {
                throw new NotSupportedException("The stream does not support writing.");
            }

            // Growing the length first may move this file and change _fileInfo.Start, so this must
            // run before the physical offset is computed below.
            if (Length < Position + count)
            {
                Length = Position + count;
            }

            _physicalStream.Position = _fileTable.DataStartOffset + _fileInfo.Start + Position;
            _physicalStream.Write(buffer, offset, count);
            Position += count;
            // Only a write updates the modified time; setting Length alone leaves it unchanged.
            _fileInfo.TimeModified = DateTime.Now;
        }

        /// <summary>
        /// Gets or sets the <see cref="Stream.Length"/>.
        /// </summary>
        /// <value>The length of the stream.</value>
        public int Length
        {
            get
            {
                return _fileInfo.Length;
            }
            set
            {
                // Length can only change through a writer, including growth triggered from Write.
                if (!_fileInfo.IsOpenForWriting)
                {
                    throw new NotSupportedException("The stream does not support writing.");
                }
                // The last file in FileList has nothing after it, so growing only extends the
                // physical stream. Shrinking never truncates it.
                if (FileNode.Next == null)
                {
                    //// last file: resize the physical file, if necessary
                    var physicalLen = _fileTable.DataStartOffset + _fileInfo.Start + value;
                    if (_physicalStream.Length < physicalLen)
                        _physicalStream.SetLength(physicalLen);
                }
                else
                {
                    // Bytes by which the new end would overlap the next file. Example: Start 0,
                    // value 3000, next Start 2048 gives 952. Zero or less means the new length
                    // fits in the gap.
                    int spaceMissing = _fileInfo.Start + value - FileNode.Next.Value.Start;
                    if (spaceMissing > 0)
                    {
                        // Next files are shifted only when the overlap is smaller than this file's
                        // current length and the next file is shorter than this one. Otherwise
                        // this file's data is copied to the end.
                        if (spaceMissing < _fileInfo.Length && FileNode.Next.Value.Length < _fileInfo.Length)
                        {
                            //// there's enough space to the beginning: move next files
                            MoveNextFilesToTheEnd(spaceMissing);
                        }
                        else
                        {
                            //// there's not enough space behind the file less length than originally:
                            //// move this file to the end
                            MoveFileToTheEnd();
                        }
                        // After either move, the new end must not reach the next file's start.
                        Debug.Assert(FileNode.Next == null || _fileInfo.Start + value <= FileNode.Next.Value.Start);
                    }
                }
                // Stored last, because the moves above copy only the old Length bytes.
                _fileInfo.Length = value;
            }
        }

        /// <summary>
        /// Gets or sets the byte position within the stream.
        /// </summary>
        /// <value>The position.</value>
        public int Position { get; set; }

        /// <summary>
        /// Gets the value indicating whether the stream can be read.
        /// </summary>
        /// <value><c>true</c> if this instance can be read; otherwise, <c>false</c>.</value>
        public bool CanRead
        {
            get
            {
                return _fileInfo.IsOpenForReading;
            }
        }

        /// <summary>
        /// Gets the value indicating whether the stream can be written.
        /// </summary>
        /// <value><c>true</c> if this instance can be written; otherwise, <c>false</c>.</value>
        public bool CanWrite
        {
            get
            {
                return _fileInfo.IsOpenForWriting;
            }
        }

        #endregion // Stream members

        #region IDisposable members

        /// <summary>
        /// Releases all resources used by this <see cref="FsSyncFileStream"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and optionally managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // A null _physicalStream marks the stream as disposed, so repeated Dispose calls do
            // nothing.
            if (_physicalStream != null)
            {
                if (disposing)
                {
                    if (_fileInfo != null)
                        _fileInfo.Unblock();
                }
                _fileNode = null;
                _fileInfo = null;
                _fileTable = null;
                _physicalStream = null;
            }
        }

        #endregion // IDisposable members

        /// <summary>
        /// Gets the node of the linked list holding the file info.
        /// </summary>
        /// <value>The linked list node.</value>
        private System.Collections.Generic.LinkedListNode<FsInternalFileInfo> FileNode { get { return _fileNode ?? (_fileNode = _fileTable.FileList.Find(_fileInfo)); } }

        /// <summary>
        /// Moves the following files to make the space larger by spaceMissing bytes.
        /// </summary>
        /// <param name="spaceMissing">The space missing.</param>
        private void MoveNextFilesToTheEnd(int spaceMissing)
        {
            FsDisk.MoveNextFilesToTheEnd(FileNode.Next, spaceMissing, _physicalStream, _fileTable);
        }

        /// <summary>
        /// Moves the file to the end of the physical file.
        /// </summary>
        private void MoveFileToTheEnd()
        {
            Debug.Assert(FileNode.Next != null);

            // The new start is past the last file plus one reserved gap. Example: last End 10000
            // gives 11024.
            int newStart = _fileTable.FileList.Last.Value.End + FsFileTable.ReservedSpaceForGrowing;
            // Copies from the old Start with the old Length, which are both updated only
            // afterwards.
            FsDisk.CopyData(_fileInfo.Start, _fileInfo.Length, newStart, _physicalStream, _fileTable.DataStartOffset);
            //// set the file at the end of list
            _fileTable.FileList.Remove(FileNode);
            _fileTable.FileList.AddLast(FileNode);
            // This file was not last before the move, so it now has a predecessor.
            Debug.Assert(FileNode.Previous != null);
            _fileInfo.Start = newStart;
        }

        /// <summary>The physical underlying stream.</summary>
        private Stream _physicalStream;
        /// <summary>The file info for this virtual file.</summary>
        private FsInternalFileInfo _fileInfo;
        /// <summary>The node of linked list holding the file start and length information.</summary>
        private System.Collections.Generic.LinkedListNode<FsInternalFileInfo> _fileNode;
        /// <summary>The file table.</summary>
        private FsFileTable _fileTable;
    }
}
