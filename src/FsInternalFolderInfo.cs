using System;
using System.Collections.Generic;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// Serializable representation of the folder info.
    /// </summary>
    [Serializable]
    internal class FsInternalFolderInfo
    {
        /// <summary>The list of files in the folder.</summary>
        public Dictionary<string, FsInternalFileInfo> Files = new Dictionary<string, FsInternalFileInfo>();
    }
}
