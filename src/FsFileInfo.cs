using System;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// Information about the virtual file.
    /// </summary>
    public class FsFileInfo
    {
        /// <summary>
        /// Creates new instance of FsFileInfo.
        /// </summary>
        /// <param name="name">The file name.</param>
        /// <param name="fullName">The full path of the file.</param>
        /// <param name="internalInfo">The internal info.</param>
        internal FsFileInfo(string name, string fullName, FsInternalFileInfo internalInfo)
        {
            Name = name;
            FullName = fullName;
            // Timestamps and Length are read through this reference on every access, so this view
            // shows later writes. Name and FullName are copied here and keep their old values if
            // the file is renamed.
            _internalInfo = internalInfo;
        }

        #region Information about the file

        /// <summary>
        /// Gets name of the file.
        /// The name of the file, e.g. "filename.txt".
        /// </summary>
        /// <value>The file name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the full path of the file.
        /// E.g. "Users\\User1\\Documents\\filename.txt"
        /// </summary>
        /// <value>The full name of the file.</value>
        public string FullName { get; private set; }

        /// <summary>
        /// Gets the creation time of the file.
        /// </summary>
        /// <value>The time created.</value>
        public DateTime TimeCreated { get { return _internalInfo.TimeCreated; } }

        /// <summary>
        /// Gets the time of the last write to the file.
        /// </summary>
        /// <value>The time modified.</value>
        public DateTime TimeModified { get { return _internalInfo.TimeModified; } }

        /// <summary>
        /// Gets the length of the file.
        /// </summary>
        /// <value>The length of the file.</value>
        public int Length { get { return _internalInfo.Length; } }

        #endregion // Information about the file

        /// <summary>
        /// Returns the <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// The <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Reads the live values, so two calls can differ if the file is written between them.
            return string.Format("{0} (Length: {1}, Created: {2}, Modified: {3})", Name, Length, TimeCreated, TimeModified);
        }

        /// <summary>The internal info of the file.</summary>
        private readonly FsInternalFileInfo _internalInfo;
    }
}
