using System;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// Serializable representation of the instance of internal information about the file.
    /// </summary>
    [Serializable]
    internal class FsInternalFileInfo
    {
        //// Other properties are public due to the serializable purposes

        /// <summary>The start of the file in the data file</summary>
        public int Start;

        /// <summary>The length of the file.</summary>
        public int Length;

        /// <summary>The time created.</summary>
        public DateTime TimeCreated = DateTime.Now;

        /// <summary>The time last modified.</summary>
        public DateTime TimeModified = DateTime.Now;

        /// <summary>Gets the end of file (exclusive) - first byte not included in the file.</summary>
        /// <value>The end of the file.</value>
        public int End { get { return Start + Length; } }

        /// <summary>Gets a value indicating whether this instance is open for reading.</summary>
        /// <value>
        ///   <c>true</c> if this instance is open for reading; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpenForReading { get { return _isOpenForReading; } }
        /// <summary>Gets a value indicating whether this instance is open for writing.</summary>
        /// <value>
        ///   <c>true</c> if this instance is open for writing; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpenForWriting { get { return _isOpenForWriting; } }
        /// <summary>Gets a value indicating whether this instance is open (for reading, writing or both).</summary>
        /// <value>
        ///   <c>true</c> if this instance is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen { get { return _isOpenForReading || _isOpenForWriting; } }

        /// <summary>
        /// Open flags are not serialized, so a deserialized table starts with every file closed.
        /// </summary>
        [NonSerialized] bool _isOpenForReading;
        [NonSerialized] bool _isOpenForWriting;
        /// <summary>The number of streams holding the file: its readers, or its one writer.</summary>
        [NonSerialized] int _holderCount;
        /// <summary>
        /// Blocks the file for reading, writing or both.
        /// Also used to ensure that only one writer and none reader can access the file at any time.
        /// </summary>
        /// <param name="forWriting">if set to <c>true</c>, the file is writen.</param>
        /// <returns>
        /// True if the file is allowed to be read (forWriting = false) and is not opened for writing at the moment,
        /// or if it's allowed to be written (forWriting = true) and is not opened for reading and writing at the moment.
        /// </returns>
        public bool Block(bool forWriting)
        {
            // A writer needs no current holder. A reader only needs no writer, so several readers
            // can hold the file together.
            if (forWriting)
            {
                if (_isOpenForReading || _isOpenForWriting)
                    return false;
            }
            else
            {
                if (IsOpenForWriting)
                    return false;
            }
            // A successful call always sets the reading flag; a writer also holds the writing flag,
            // so it can read what it writes.
            _isOpenForReading = true;
            _isOpenForWriting = forWriting;
            ++_holderCount;
            return true;
        }

        /// <summary>
        /// Unblocks the file. It has to be blocked or the function doesn't change anything.
        /// </summary>
        public void Unblock()
        {
            // Each holder releases its own hold. The last one clears both flags, so the file can be
            // opened for writing again.
            if (_holderCount > 1)
            {
                --_holderCount;
                return;
            }
            _holderCount = 0;
            _isOpenForReading = _isOpenForWriting = false;
        }

        /// <summary>
        /// Returns the <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// The <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {   //// Only for debugging purposes
            // The block state is shown as "r", "rw" or empty.
            return string.Format("Start: {0}, Length: {1}, Created: {2}, Modified: {3}, Block: {4}", Start, Length, TimeCreated, TimeModified, (IsOpenForReading ? "r" : "") + (IsOpenForWriting ? "w" : ""));
        }
    }
}
