using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// Representation of the file table: folders and files with their metadata.
    /// It's binary serializable and can simply be created from a file or saved into the file.
    /// </summary>
    [Serializable]
    internal class FsFileTable
    {
        #region Public functions

        /// <summary>
        /// Creates the instance of <see cref="FsFileTable"/> using the default values.
        /// </summary>
        internal FsFileTable()
        {
            // The root is stored under the key "!". Every other internal path starts with "!!",
            // because SplitPathAndCheck requires the first two parts to be empty.
            FolderList.Add(InternalPathSeparatorString, new FsInternalFolderInfo());
        }

        /// <summary>
        /// Creates the folder with the specified name.
        /// </summary>
        /// <param name="folderName">Full path of the folder to create.</param>
        /// <param name="failIfExists">if set to <c>true</c>, an exception is thrown if the folder already exists.</param>
        /// <exception cref="System.ArgumentException">The parent folder does not exist - folderName is invalid<br/>
        /// Folder already exists</exception>
        /// <remarks>If failIfExists is false and the folder already exists, nothing happens.</remarks>
        public void CreateFolder(string folderName, bool failIfExists)
        {
            // The external form is kept for the recursive call, because SplitPathAndCheck rejects
            // a path that already contains '!'.
            string originalFolderName = folderName;
            var parts = SplitPathAndCheck(ref folderName);
            // Drops the last part and its separator. Example: "!!Docs!a" gives "!!Docs".
            var parentName = folderName.Substring(0, folderName.Length - parts.Last().Length - 1);
            if (!FolderList.ContainsKey(parentName))
            {
                //// Create the parent first
                CreateFolder(originalFolderName.Substring(0, originalFolderName.Length - parts.Last().Length - 1), failIfExists);
            }
            // When failIfExists is true and the folder exists, SortedList.Add throws
            // ArgumentException for the duplicate key.
            if (!failIfExists && FolderList.ContainsKey(folderName))
                return;
            FolderList.Add(folderName, new FsInternalFolderInfo());
        }

        /// <summary>Removes the folder.</summary>
        /// <param name="folderName">Full path of the folder.</param>
        public void RemoveFolder(string folderName)
        {
            SplitPathAndCheck(ref folderName);
            // A missing folder is ignored. The scans below rely on subfolder keys sorting directly
            // after their parent, and they stop at the first key outside it.
            var index = FolderList.IndexOfKey(folderName);
            if (index < 0)
                return;
            if (index == 0)
                throw new ArgumentException("Root folder cannot be removed");
            var i = index;
            // All open files are checked before anything is removed, so a refusal leaves the table
            // unchanged.
            while (i < FolderList.Count && IsFolderOrSubfolder(folderName, FolderList.Keys[i]))
            {
                if (FolderList.Values[i].Files.Where(fi => fi.Value.IsOpen).Count() > 0)
                    throw new UnauthorizedAccessException("A file is open in the folder or it's subfolder");
                ++i;
            }
            i = index;
            while (i < FolderList.Count && IsFolderOrSubfolder(folderName, FolderList.Keys[i]))
            {
                // Removing entries from FileList frees their ranges for CreateFile's gap search.
                // The bytes stay in the backing stream.
                foreach (var file in FolderList.Values[i].Files)
                {
                    FileList.Remove(file.Value);
                }

                // i is not incremented, because RemoveAt shifts the next key into index i.
                FolderList.RemoveAt(i);
            }
        }

        /// <summary>Renames the folder.</summary>
        /// <param name="oldName">The old name.</param>
        /// <param name="newName">The new name.</param>
        /// <exception cref="System.ArgumentException">The folder doesn't exist<br/>
        /// Folder with the same name already exists<br/>
        /// Parent folder of the destination path doesn't exist<br/>
        /// The destination is the folder itself or inside it, e.g. the root</exception>
        /// <exception cref="System.UnauthorizedAccessException">A file is open in the folder or its subfolder</exception>
        public void RenameFolder(string oldName, string newName)
        {
            // Compared before conversion, so only identical strings are skipped here.
            if (oldName == newName)
                return;
            SplitPathAndCheck(ref oldName);
            var parts = SplitPathAndCheck(ref newName);

            var index = FolderList.IndexOfKey(oldName);
            if (index < 0)
                throw new ArgumentException("The folder doesn't exist");
            if (FolderList.ContainsKey(newName))
                throw new ArgumentException("A folder with the same name already exist");
            if (IsFolderOrSubfolder(oldName, newName))
                throw new ArgumentException("A folder can't be moved into itself or its subfolder");
            var parentName = newName.Substring(0, newName.Length - parts.Last().Length - 1);
            if (!FolderList.ContainsKey(parentName))
                throw new ArgumentException("The parent folder to move to doesn't exist");

            // Keys are collected first, because re-keying during the scan would reorder the
            // SortedList. Open files are also checked before any key changes.
            var names = new List<string>();
            var i = index;
            while (i < FolderList.Count && IsFolderOrSubfolder(oldName, FolderList.Keys[i]))
            {
                if (FolderList.Values[i].Files.Where(fi => fi.Value.IsOpen).Count() > 0)
                    throw new UnauthorizedAccessException("A file is open in the folder or it's subfolder");
                names.Add(FolderList.Keys[i]);
                ++i;
            }

            foreach (var name in names)
            {
                // Example: oldName "!!a", newName "!!b" turns "!!a!c" into "!!b!c". Files keep
                // their FileList entries, so no data moves.
                string newFolderName = newName + name.Substring(oldName.Length);
                var folderInfo = FolderList[name];
                FolderList.Remove(name);
                FolderList.Add(newFolderName, folderInfo);
            }
        }

        /// <summary>Creates the file.</summary>
        /// <param name="fullName">The full file name.</param>
        /// <returns>The instance of FsInternalFileInfo with information about the file.</returns>
        /// <exception cref="System.ArgumentException">The path is invalid<br/>
        /// Folder doesn't exist<br/>
        /// The file already exists</exception>
        public FsInternalFileInfo CreateFile(string fullName)
        {
            string path;
            string fileName;
            SplitToPathAndFileName(ref fullName, out path, out fileName);
            // The FolderList indexer throws KeyNotFoundException if the folder is missing.
            FsInternalFolderInfo folder = FolderList[path];
            FsInternalFileInfo file = new FsInternalFileInfo();

            if (folder.Files.ContainsKey(fileName))
                throw new ArgumentException("The file already exists");

            //// Search the physical file to find an empty place
            int start = 0;
            // First fit: walks FileList in Start order and stops at the first file that starts
            // more than ReservedSpaceForGrowing past the previous end. Example: previous End 5000,
            // next Start 7000: 6024 < 7000, so the new file goes in between.
            var node = FileList.First;
            while (node != null)
            {
                if (start + ReservedSpaceForGrowing < node.Value.Start)
                {
                    break;
                }
                start = node.Value.End;
                node = node.Next;
            }

            //// Store the information about the file
            if (node == null)
            {
                node = FileList.AddLast(file);
            }
            else
            {
                // Inserting before the found node keeps FileList ordered by Start.
                node = FileList.AddBefore(node, file);
            }
            // The new file starts one reserved gap after its predecessor's end, e.g. End 5000
            // gives 6024. With no predecessor it stays at 0. Its length starts at 0.
            if (node.Previous != null)
            {
                file.Start = node.Previous.Value.End + ReservedSpaceForGrowing;
            }

            folder.Files.Add(fileName, file);
            return file;
        }

        /// <summary>Gets the file information.</summary>
        /// <param name="fullName">Full path of the file.</param>
        /// <returns>The instance of FsInternalFileInfo with the file information.</returns>
        public FsInternalFileInfo GetFile(string fullName)
        {
            string path;
            string fileName;
            SplitToPathAndFileName(ref fullName, out path, out fileName);
            FsInternalFolderInfo folder = FolderList[path];
            return folder.Files[fileName];
        }

        /// <summary>Removes the file.</summary>
        /// <param name="fullName">Full path of the file.</param>
        public void RemoveFile(string fullName)
        {
            string path;
            string fileName;
            SplitToPathAndFileName(ref fullName, out path, out fileName);
            FsInternalFolderInfo folder = FolderList[path];
            FsInternalFileInfo file;
            // A missing file is ignored; a missing folder throws KeyNotFoundException above.
            if (!folder.Files.TryGetValue(fileName, out file))
                return;
            if (file.IsOpen)
                throw new UnauthorizedAccessException("The file is open");

            // Only the table entry is removed. The data bytes are not cleared and the gap can be
            // reused.
            FileList.Remove(file);

            folder.Files.Remove(fileName);
        }

        /// <summary>Renames the/move file.</summary>
        /// <param name="oldName">The old name.</param>
        /// <param name="newName">The new name.</param>
        /// <exception cref="System.ArgumentException">Folder of the file doesn't exist<br/>
        /// File with the same name already exists</exception>
        /// <exception cref="System.UnauthorizedAccessException">The file is open</exception>
        public void RenameFile(string oldName, string newName)
        {
            string oldPath;
            string oldFileName;
            SplitToPathAndFileName(ref oldName, out oldPath, out oldFileName);

            string newPath;
            string newFileName;
            SplitToPathAndFileName(ref newName, out newPath, out newFileName);

            // Compared after both names are in internal form.
            if (oldName == newName)
                return;

            FsInternalFolderInfo oldFolder = FolderList[oldPath];
            FsInternalFolderInfo newFolder = FolderList[newPath];

            // Both checks run before the file is removed from the old folder, so a failure leaves
            // it in place. Start and Length are untouched, so no data moves.
            if (newFolder.Files.ContainsKey(newFileName))
                throw new ArgumentException("A file with the same name already exists in destination folder");

            FsInternalFileInfo file = oldFolder.Files[oldFileName];
            if (file.IsOpen)
                throw new UnauthorizedAccessException("The file is open");
            oldFolder.Files.Remove(oldFileName);
            newFolder.Files.Add(newFileName, file);
        }

        /// <summary>Gets the list of direct sub folders of the specified folder.</summary>
        /// <param name="folderName">Full name of the folder.</param>
        /// <param name="recursive">If true, all direct and indirect sub folders are returned.</param>
        /// <returns>The list of sub folders.</returns>
        /// <exception cref="ArgumentException">The parent folder doesn't exist</exception>
        public IEnumerable<FsFolderInfo> GetSubFolders(string folderName, bool recursive)
        {
            // As an iterator, this validates the path only when enumeration starts, not at the
            // call.
            SplitPathAndCheck(ref folderName);
            int index = FolderList.IndexOfKey(folderName);
            if (index < 0)
                throw new ArgumentException("The folder doesn't exist");

            // Starts after the folder itself and stops at the first key outside it.
            for (++index; index < FolderList.Count; ++index)
            {
                if (IsFolderOrSubfolder(folderName, FolderList.Keys[index]))
                {
                    if (recursive || IsDirectChildFolder(folderName, FolderList.Keys[index]))
                        yield return new FsFolderInfo(MakeExternalPath(FolderList.Keys[index].Substring(folderName.Length + 1)), MakeExternalPath(FolderList.Keys[index]));
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>Gets the list of files in the specified folder.</summary>
        /// <param name="folderName">Full name of the folder.</param>
        /// <returns>The list of files.</returns>
        public IEnumerable<FsFileInfo> GetFiles(string folderName)
        {
            SplitPathAndCheck(ref folderName);
            var folder = FolderList[folderName];
            // The path check and folder lookup run at the call; FsFileInfo objects are built only
            // when enumerated.
            return folder.Files.Select(f => new FsFileInfo(MakeExternalPath(f.Key), MakeExternalPath(folderName + InternalPathSeparatorString + f.Key), f.Value));
        }

        /// <summary>Finds the files.</summary>
        /// <param name="folderName">Full name of the folder.</param>
        /// <param name="pattern">The pattern of file names to search for.</param>
        /// <returns>The list of matching files.</returns>
        public IEnumerable<FsFileInfo> FindFiles(string folderName, string pattern)
        {
            SplitPathAndCheck(ref folderName);
            foreach (var c in CharReplacementTable)
            {
                // Each reserved character is checked before its replacement is applied, so a
                // user-supplied '!' or ':' is rejected rather than taken for a converted
                // character.
                if (pattern.Contains(c.InternalChar))
                    throw new ArgumentException("The pattern contains an invalid character: " + c.InternalChar);
                pattern = pattern.Replace(c.ExternalChar, c.InternalChar);
            }
            // '*' and '?' are the only wildcards, every other character, '.' included, is literal,
            // and the whole name must match. The search covers the folder and all its subfolders.
            pattern = Regex.Escape(pattern).Replace("\\*", ".*");
            pattern = "^" + pattern.Replace("\\?", ".") + "$";
            var index = FolderList.IndexOfKey(folderName);
            if (index < 0)
                throw new ArgumentException("The folder doesn't exist");
            for (; index < FolderList.Count && IsFolderOrSubfolder(folderName, FolderList.Keys[index]); ++index)
            {
                foreach (var fi in FolderList.Values[index].Files)
                {
                    if (Regex.IsMatch(fi.Key, pattern))
                    {
                        yield return new FsFileInfo(MakeExternalPath(fi.Key), MakeExternalPath(FolderList.Keys[index] + InternalPathSeparator + fi.Key), fi.Value);
                    }
                }
            }
        }

        #endregion // Public functions

        /// <summary>
        /// Some characters can't be used as is as the part of the file name.
        /// E.g. '!' is used in internal path, '\\' is an official path separator.
        /// Also some charachers in the names are just not nice, e.g. ':'.
        /// </summary>
        private static readonly CharReplacementEntry[] CharReplacementTable = new CharReplacementEntry[]{
            new CharReplacementEntry(){InternalChar = InternalPathSeparator, ExternalChar = '\\'},
            new CharReplacementEntry(){InternalChar = ':', ExternalChar = ' '},
        };

        /// <summary>Makes the external path from internal.</summary>
        /// <param name="internalPath">The internal path.</param>
        /// <returns>The external path.</returns>
        private static string MakeExternalPath(string internalPath)
        {
            // Reverses the table: '!' becomes '\' and ':' becomes ' '.
            return CharReplacementTable.Aggregate(internalPath, (current, crEntry) => current.Replace(crEntry.InternalChar, crEntry.ExternalChar));
        }
        /// <summary>Splits the path into parts and checks its syntax. If valid, converts it from official user format to internal format.</summary>
        /// <param name="path">The file path.</param>
        /// <returns>The list of folders leading to the file.</returns>
        /// <exception cref="System.ArgumentException">The path is invalid</exception>
        private static string[] SplitPathAndCheck(ref string path)
        {
            //// replace reserved chars with some other and check whether they are not used
            foreach (var c in CharReplacementTable)
            {
                // The check precedes the replacement, so a literal '!' or ':' is rejected.
                // Example: external \\Docs\a b (literal backslashes) becomes !!Docs!a:b.
                if (path.Contains(c.InternalChar))
                    throw new ArgumentException("The path contains an invalid character: " + c.InternalChar);
                path = path.Replace(c.ExternalChar, c.InternalChar);
            }

            string[] parts = path.Split(InternalPathSeparator);
            // A path is either the root "!" or starts with "!!". The returned parts include the
            // two leading empty strings.
            if (parts.Length < 2 || parts[0].Length > 0 || parts[1].Length > 0)
                throw new ArgumentException("The path has invalid format");

            // Empty parts after the prefix, from doubled or trailing separators, are rejected.
            if (parts.Skip(2).Any(p => p.Length <= 0))
            {
                throw new ArgumentException("The path has invalid format");
            }
            return parts;
        }

        /// <summary>Splits the file path into folder which can be passed to functions manipulating with folders and a file name.</summary>
        /// <param name="fullName">The full file name.</param>
        /// <param name="path">The parent folder of the file.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <exception cref="System.ArgumentException">The path is invalid</exception>
        /// <remarks>
        /// Example:
        /// input: If fullName is "\\root\\Documents\\text.txt",
        /// output: path will be "\\root\\Documents" and fileName will be "text.txt"
        /// </remarks>
        private static void SplitToPathAndFileName(ref string fullName, out string path, out string fileName)
        {
            var parts = SplitPathAndCheck(ref fullName);
            // Example: "!!Docs!a.txt" gives path "!!Docs" and fileName "a.txt"; "!!a.txt" gives
            // the root "!".
            path = fullName.Substring(0, fullName.Length - parts.Last().Length - 1);
            fileName = parts.Last();
        }

        /// <summary>Determines whether the name of parent and child folder mean child is the same as parent or it's subfolder.</summary>
        /// <param name="parentName">The parent folder name.</param>
        /// <param name="childName">The child folder name.</param>
        /// <returns>
        ///   <c>true</c> if the specified child name is sub folder or same as the parent name; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsFolderOrSubfolder(string parentName, string childName)
        {
            if (parentName == childName)
                return true;
            if (childName.Length <= parentName.Length)
                return false;
            // The separator check keeps "!!ab" from counting as inside "!!a". For the root "!",
            // "!!a" passes because index 1 is '!'.
            return childName[parentName.Length] == InternalPathSeparator;
        }

        /// <summary>Determines whether the name of the parent and child folder means that child is the direct child of the parent.</summary>
        /// <param name="parentName">The parent folder name.</param>
        /// <param name="childName">The child folder name.</param>
        /// <returns>
        ///   <c>true</c> if the child name is a direct child of the parent folder; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsDirectChildFolder(string parentName, string childName)
        {
            if (childName.Length <= parentName.Length)
                return false;
            if (childName[parentName.Length] != InternalPathSeparator)
                return false;
            // A direct child has no further separator after the parent prefix. Example: "!!a"
            // under "!" leaves "a".
            return !childName.Substring(parentName.Length + 1).Contains(InternalPathSeparator);
        }

        #region Debug & test

        /// <summary>Writes the file list to the trace log.</summary>
        public void TraceFileList()
        {
            Trace.WriteLine("# File list #");
            var fileNode = FileList.First;
            while (fileNode != null)
            {
                Trace.WriteLine(GetFileName(fileNode.Value) + "(" + fileNode.Value + ")");
                if (fileNode.Next != null)
                    Trace.WriteLine("-" + (fileNode.Next.Value.Start - fileNode.Value.End) + "-");
                fileNode = fileNode.Next;
            }
        }

        /// <summary>Gets the name of the file.</summary>
        /// <param name="fileInfo">Information about the file.</param>
        /// <returns>The full name of the file.</returns>
        private string GetFileName(FsInternalFileInfo fileInfo)
        {
            foreach (var folder in FolderList)
            {
                foreach (var file in folder.Value.Files)
                {
                    if (file.Value == fileInfo)
                        return folder.Key + InternalPathSeparator + file.Key;
                }
            }
            // An info that no folder holds yields an empty name.
            return "";
        }

        #endregion // Debug & test

        /// <summary>Serializable list of folders, including their files.</summary>
        public SortedList<string, FsInternalFolderInfo> FolderList = new SortedList<string, FsInternalFolderInfo>();

        /// <summary>Serializable list of files with their starting offset and length.</summary>
        public LinkedList<FsInternalFileInfo> FileList = new LinkedList<FsInternalFileInfo>();

        /// <summary>
        /// The constant representing separator of folders in internal path.
        /// </summary>
        public const char InternalPathSeparator = '!';

        /// <summary>
        /// The constant same as InternalPathSeparator, but as the string
        /// </summary>
        public const string InternalPathSeparatorString = "!";

        /// <summary>The start offset of the file data in the backing file stream.</summary>
        public int DataStartOffset = 0x20000;

        /// <summary>
        /// The size of data which are copied in and out of data file.
        /// </summary>
        public const int BlockCopyBufferSize = 8192;

        /// <summary>
        /// The size of the reserved space after each file in the physical file to make easier the file enlargement.
        /// If it's too small, there will be often need to move the whole file to the end of the stream and sometimes
        /// move the next files.
        /// </summary>
        public const int ReservedSpaceForGrowing = 1024;

        /// <summary>The pair of characters used for the same purpose in the internal and in the external path.</summary>
        private struct CharReplacementEntry
        {
            /// <summary>The character used in the internal path.</summary>
            public char InternalChar;

            /// <summary>The character used in the external path.</summary>
            public char ExternalChar;
        }
    }
}
