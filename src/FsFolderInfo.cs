namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// Information about the virtual folder.
    /// </summary>
    public class FsFolderInfo
    {
        /// <summary>
        /// Creates new instance of FsFolderInfo.
        /// </summary>
        /// <param name="name">The folder name.</param>
        /// <param name="fullName">The full path of the folder.</param>
        internal FsFolderInfo(string name, string fullName)
        {
            // Both values are external paths produced by MakeExternalPath. In a recursive listing,
            // Name is relative to the listed folder and can contain separators, e.g. "b\c".
            Name = name;
            FullName = fullName;
        }

        /// <summary>
        /// Gets name of the folder.
        /// The name of the folder, e.g. "Documents".
        /// </summary>
        /// <value>The folder name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the full path of the folder.
        /// E.g. "Users\\User1\\Documents"
        /// </summary>
        /// <value>The full name of the folder.</value>
        public string FullName { get; private set; }
    }
}
