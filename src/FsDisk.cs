using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Serialization.Formatters.Binary;

namespace PrinoVik.Test.VirtualFS
{
    /// <summary>
    /// This class handles the root folder of a virtual filesystem and the virtual filesystem as a whole.
    /// To load or create a virtual filesystem, the file name of the physical file which contains the virtual 
    /// filesystem (or where it will be placed, respectively) has to be specified.
    /// Import, export and copy operations are also available asynchronously. Since a single virtual filesystem can be 
    /// accessed via .Net remoting, this instance should be created in its own application domain and configured in
    /// a separate appconfig file.
    /// </summary>
    [Synchronization]
    public class FsDisk : ContextBoundObject, IDisposable //We never need this class in a web scenario, so we derive from ContextBoundObejct
    {
        /// <summary>
        /// The disk reads and writes the file table and all file data through this one stream, and
        /// every open FsFileStream shares it.
        /// </summary>
        private Stream _physicalStream;
        /// <summary>
        /// This is true only when the disk opened the file itself. A stream passed in by the caller
        /// is left open after Dispose.
        /// </summary>
        private readonly bool _needToDisposePhysicalStream;
        internal FsFileTable FileTable;

        /// <summary>
        /// Creates or reads a virtual filesystem with backing in the physical file 'physicalFileName'
        /// </summary>
        /// <param name="physicalFileName">The physical file name to create or read the virtual filesystem into</param>
        public FsDisk(string physicalFileName)
        {
            _needToDisposePhysicalStream = true;
            // OpenOrCreate yields an empty file when none exists, and LoadOrCreateFileTable treats
            // an empty file as a new, empty disk.
            var physicalStream = new FileStream(physicalFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            try
            {
                LoadOrCreateFileTable(physicalStream);
            }
            catch
            {
                // A file that isn't a disk is released, so it stays free for other users.
                physicalStream.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Creates or reads a virtual filesystem with backing in the stream physicalStream
        /// </summary>
        /// <param name="physicalStream">The stream to create or read the virtual filesystem into</param>
        public FsDisk(Stream physicalStream)
        {
            // The table is read from the stream's current position, so a non-empty stream must
            // already be positioned at the start of the table.
            LoadOrCreateFileTable(physicalStream);
        }

        /// <summary>
        /// Releases the references to the physical stream and the file table without saving.
        /// </summary>
        ~FsDisk()
        {
            // With false, nothing is saved and the stream is not touched, so changes made since
            // the last save are lost when Dispose is never called.
            Dispose(false);
        }

        /// <summary>
        /// Gets the number of bytes which physically occupy the backing stream.
        /// It's kind of the physical length of the whole disk
        /// </summary>
        public int PhysicalLength
        {
            // All offsets on the disk are int, so a backing stream larger than int.MaxValue bytes
            // makes this throw OverflowException.
            get { return checked((int) _physicalStream.Length); }
        }

        /// <summary>
        /// Adds or removes an event handler for the Completed-Event on asynchronous operations, which is invoked 
        /// as soon as an asynchronous operation has been completed.
        /// </summary>
        public event AsyncCompletedEventHandler AsyncOperationCompleted;

        /// <summary>
        /// Creates a new folder
        /// </summary>
        /// <param name="folderName">The fully qualified name of the folder to create.</param>
        public void CreateFolder(string folderName)
        {
            FileTable.CreateFolder(folderName, true);
        }
        /// <summary>
        /// Removes an existing folder
        /// </summary>
        /// <param name="folderName">the fully qualified name of the folder to remove.</param>
        public void RemoveFolder(string folderName)
        {
            FileTable.RemoveFolder(folderName);
        }
        /// <summary>
        /// Renames or moves an existing folder
        /// </summary>
        /// <param name="oldName">The old fully qualified folder name</param>
        /// <param name="newName">The new fully qualified folder name</param>
        public void RenameFolder(string oldName, string newName)
        {
            FileTable.RenameFolder(oldName, newName);
        }
        ///<summary>
        /// Copies the folder, subfolders and all contained files to a new location within the virtual filesystem.
        ///</summary>
        ///<param name="oldName">The source folder name</param>
        ///<param name="newName">The destination folder name</param>
        public void CopyFolder(string oldName, string newName)
        {
            // 1. Try to create the target folder. This will fail if the folder does already exist
            //    If this succeeded, the folder doesn't exist yet
            FileTable.CreateFolder(newName, true);

            // 2. Copy all files and subfolders to the new location
            Copy(this, oldName, this, newName);
        }

        ///<summary>
        /// Creates a new file.
        ///</summary>
        ///<param name="fullName">The name of the file to create</param>
        public void CreateFile(string fullName)
        {
            FileTable.CreateFile(fullName);
        }
        ///<summary>
        /// Opens an existing file.
        /// If you have opened a file in writing mode, you won't be able to open this file for reading until you have 
        /// disposed the FsFileStream object, which was returned by OpenFile.
        /// If you have opened a file in readmode, you shouldn't open it in writing mode before you also have disposed
        /// the FsFileStream for reading.
        /// </summary>
        /// <param name="fullName">The full file name</param>
        /// <param name="isForWriting">True, if the file should be opened for reading and writing. False, if the file 
        /// only should be opened for reading</param>
        /// <returns>A FsFileStream object which provides access to the file</returns>
        public FsFileStream OpenFile(string fullName, bool isForWriting)
        {
            // Each call wraps a new FsSyncFileStream around the shared physical stream and the
            // file table.
            return new FsFileStream(new FsSyncFileStream(_physicalStream, FileTable.GetFile(fullName), FileTable, isForWriting));
        }
        ///<summary>
        /// Removes an existing file.
        ///</summary>
        ///<param name="fullName">The full file name</param>
        public void RemoveFile(string fullName)
        {
            FileTable.RemoveFile(fullName);
        }
        ///<summary>
        /// Renames or moves an existing file.
        ///</summary>
        ///<param name="oldName">The old file name</param>
        ///<param name="newName">The new file name</param>
        public void RenameFile(string oldName, string newName)
        {
            FileTable.RenameFile(oldName, newName);
        }
        ///<summary>
        /// Copies an existing file to a new location or name
        ///</summary>
        ///<param name="oldName">The old file name</param>
        ///<param name="newName">The new file name</param>
        public void CopyFile(string oldName, string newName)
        {
            // The source is opened before the target is created, so a missing source throws before
            // newName is created.
            using (FsFileStream source = OpenFile(oldName, false))
            {
                CreateFile(newName);
                using (FsFileStream target = OpenFile(newName, true))
                {
                    // Stream.CopyTo uses only Read and Write, so it works even though FsFileStream
                    // cannot seek.
                    source.CopyTo(target);
                }
            }
        }

        ///<summary>
        /// Returns a list of folders which are located within the parent folder folderName.
        /// If recursive is true, all subfolders of the childfolders will be searched, too.
        ///</summary>
        ///<param name="folderName">The parent folder name</param>
        ///<param name="recursive">A flag which indicates wether child folders should also be searched recursively.</param>
        ///<returns>A list of child folders</returns>
        public IEnumerable<FsFolderInfo> GetSubFolders(string folderName, bool recursive)
        {
            return FileTable.GetSubFolders(folderName, recursive);
        }
        ///<summary>
        /// Returns a list of the direct child folders of the parent folder.
        ///</summary>
        ///<param name="folderName">The parent folder name</param>
        ///<returns>An IEnumerable list of FsFolderInfo objects</returns>
        public IEnumerable<FsFolderInfo> GetSubFolders(string folderName)
        {
            return GetSubFolders(folderName, false);
        }
        ///<summary>
        /// Returns a list of FsFileInfo objects of files contained in the target folder
        ///</summary>
        ///<param name="folderName">The folder name to search for files</param>
        ///<returns>A list of FsFileInfo objects</returns>
        public IEnumerable<FsFileInfo> GetFiles(string folderName)
        {
            return FileTable.GetFiles(folderName);
        }
        ///<summary>
        /// Returns a list of FsFileInfo objects of files contained in the target folder. Only files which
        /// match the search crteria will be added to the list.
        ///</summary>
        ///<param name="folderName">The folder name to search for files</param>
        ///<param name="pattern">The filter criteria (e.g. "*.txt" or "myfile.*" or "*data*.txt")</param>
        ///<returns>A list of FsFileInfo objects</returns>
        public IEnumerable<FsFileInfo> FindFiles(string folderName, string pattern)
        {
            return FileTable.FindFiles(folderName, pattern);
        }

        ///<summary>
        /// Imports a whole folder with all subfolders and files into the virtual filesystem.
        ///</summary>
        ///<param name="physicalFolderName">The source folder of the physical filesystem</param>
        ///<param name="targetDisk">The target virtual disk</param>
        ///<param name="targetFolderName">The target folder in the virtual filesystem</param>
        public static void Import(string physicalFolderName, FsDisk targetDisk, string targetFolderName)
        {
            // A null target means the root folder.
            if (targetFolderName == null)
                targetFolderName = "\\";

            var root = new DirectoryInfo(physicalFolderName);

            // Files at this level are imported first. Each subfolder is created before the
            // recursive call imports into it.
            ImportFiles(root, targetDisk, targetFolderName);

            foreach(DirectoryInfo dirInfo in root.EnumerateDirectories())
            {
                string newFolderName = targetFolderName + "\\" + dirInfo.Name;
                targetDisk.CreateFolder(newFolderName);
                Import(dirInfo.FullName, targetDisk, newFolderName);
            }
        }

        /// <summary>
        /// Imports a whole folder with all subfolders and files into the virtual filesystem.
        /// This method is the same as Import, except it's completely asynchronous.
        /// After the operation has been finished, AsyncOperationCompleted will be raised.
        /// </summary>
        /// <param name="physicalFolderName">The source folder of the physical filesystem</param>
        /// <param name="targetFolderName">The target folder in the virtual filesystem</param>
        public void ImportAsync(string physicalFolderName, string targetFolderName)
        {
            // To execute the operation asynchronously, a BackgroundWorker is used.
            // It simply queues the worker operation to the TreadPool and calls 
            // back the last event after the operation has been finished.
            var worker = new BackgroundWorker();
            // An exception thrown here does not reach the caller; BackgroundWorker passes it to
            // RunWorkerCompleted in e.Error.
            worker.DoWork += delegate { Import(physicalFolderName, this, targetFolderName); };
            worker.RunWorkerCompleted +=
                delegate(object sender, RunWorkerCompletedEventArgs e)
                    {
                        // Without a subscriber, the outcome, including any error in e.Error, is
                        // dropped.
                        if (AsyncOperationCompleted != null)
                            AsyncOperationCompleted(this, e);
                    };
            worker.RunWorkerAsync();
        }

        ///<summary>
        /// Exports a whole folder with all subfolders and files from the virtual filesystem to the physical one
        ///</summary>
        ///<param name="physicalFolderName">The target folder in the physical filesystem</param>
        ///<param name="sourceDisk">The source virtual filesystem</param>
        ///<param name="sourceFolderName">The folder in the virtual filesystem</param>
        public static void Export(string physicalFolderName, FsDisk sourceDisk, string sourceFolderName)
        {
            // Check if the destination folder exists
            if (!Directory.Exists(physicalFolderName))
                throw new ArgumentException("The destination physical folder doesn't exist");

            if (sourceFolderName == null)
                sourceFolderName = "\\";

            // Files that sit directly in the source folder go straight into physicalFolderName.
            ExportFiles(physicalFolderName, sourceDisk, sourceFolderName);

            // The recursive listing is mapped onto physical paths by cutting off the source
            // prefix. For example, source "\\a", folder "\\a\\b\\c" and target "out" give
            // "out\\b\\c".
            foreach(FsFolderInfo folderInfo in sourceDisk.GetSubFolders(sourceFolderName, true))
            {
                // Create the target folder
                string newFolderName = physicalFolderName + folderInfo.FullName.Substring(sourceFolderName.Length);
                // CreateDirectory also creates missing parents and does nothing for an existing
                // folder, so the order of the listing does not matter here.
                Directory.CreateDirectory(newFolderName);
                ExportFiles(newFolderName, sourceDisk, folderInfo.FullName);
            }
        }

        /// <summary>
        /// Exports a whole folder with all subfolders and files from the virtual filesystem to the physical one
        /// asynchronously.
        /// This method is the same as Export, except it's completely asynchronous.
        /// After the operation has been finished, AsyncOperationCompleted will be raised.
        /// </summary>
        /// <param name="physicalFolderName">The target folder in the physical filesystem</param>
        /// <param name="sourceFolderName">The folder in the virtual filesystem</param>
        public void ExportAsync(string physicalFolderName, string sourceFolderName)
        {
            // To execute the operation asynchronously, a BackgroundWorker is used.
            // It simply queues the worker operation to the TreadPool and calls 
            // back the last event after the operation has been finished.
            var worker = new BackgroundWorker();
            worker.DoWork += delegate { Export(physicalFolderName, this, sourceFolderName); };
            worker.RunWorkerCompleted +=
                delegate(object sender, RunWorkerCompletedEventArgs e)
                    {
                        if (AsyncOperationCompleted != null)
                            AsyncOperationCompleted(this, e);
                    };
            worker.RunWorkerAsync();
        }

        ///<summary>
        /// Copies a whole folder with all subfolders and files from one virtual filesystem to another.
        ///</summary>
        ///<param name="sourceDisk">The source virtual filesystem</param>
        ///<param name="sourceFolderName">The source folder name</param>
        ///<param name="targetDisk">The target virtual filesystem</param>
        ///<param name="targetFolderName">The target folder name</param>
        public static void Copy(FsDisk sourceDisk, string sourceFolderName, FsDisk targetDisk, string targetFolderName)
        {
            if (sourceFolderName == null)
                sourceFolderName = "\\";
            if (targetFolderName == null)
                targetFolderName = "\\";

            // Files that sit directly in the source folder are copied before any subfolder.
            CopyFiles(sourceDisk, sourceFolderName, targetDisk, targetFolderName);
            // Listed first: creating a target folder in the same disk shifts its sorted folder list.
            foreach (FsFolderInfo folderInfo in new List<FsFolderInfo>(sourceDisk.GetSubFolders(sourceFolderName, /*recursive*/ true)))
            {
                // This uses the same prefix mapping as Export: the part of each path below
                // sourceFolderName is appended to targetFolderName.
                string newFolderName = targetFolderName + folderInfo.FullName.Substring(sourceFolderName.Length);
                targetDisk.CreateFolder(newFolderName);

                CopyFiles(sourceDisk, folderInfo.FullName, targetDisk, newFolderName);
            }
        }

        ///<summary>
        /// Copies a whole folder with all subfolders and files from one virtual filesystem to another asynchronously.
        /// This method is the same as Copy, except it's completely asynchronous.
        /// After the operation has been finished, AsyncOperationCompleted will be raised.
        ///</summary>
        ///<param name="sourceDisk">The source virtual filesystem</param>
        ///<param name="sourceFolderName">The source folder name</param>
        ///<param name="targetFolderName">The target folder name</param>
        public void CopyFromAsync(FsDisk sourceDisk, string sourceFolderName, string targetFolderName)
        {
            // To execute the operation asynchronously, a BackgroundWorker is used.
            // It simply queues the worker operation to the TreadPool and calls 
            // back the last event after the operation has been finished.
            var worker = new BackgroundWorker();
            worker.DoWork += delegate { Copy(sourceDisk, sourceFolderName, this, targetFolderName); };
            worker.RunWorkerCompleted +=
                delegate(object sender, RunWorkerCompletedEventArgs e)
                {
                    if (AsyncOperationCompleted != null)
                        AsyncOperationCompleted(this, e);
                };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the virtual filesystem to the physical stream, closes the physical stream and disposes the object.
        /// </summary>
        public void Dispose()
        {
            // Only this path saves the file table. GC.SuppressFinalize then stops the finalizer
            // from running Dispose(false) later.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Clearing _physicalStream below makes a second call a no-op, so the table is saved at
            // most once.
            if (_physicalStream != null)
            {
                if (disposing)
                {
                    // The table must be written before the stream is disposed, because the stream
                    // cannot be written afterwards.
                    SaveFileTable();
                    if (_needToDisposePhysicalStream) _physicalStream.Dispose();
                }
                _physicalStream = null;
                FileTable = null;
            }
        }

        internal static void CopyFiles(FsDisk sourceDisk, string sourceFolderName, FsDisk targetDisk, string targetFolderName)
        {
            foreach (FsFileInfo fileInfo in sourceDisk.GetFiles(sourceFolderName))
            {
                // When both disks are the same, a read stream on the source file and a write
                // stream on the new file are open at the same time.
                using (FsFileStream source = sourceDisk.OpenFile(fileInfo.FullName, false))
                {
                    string newFileName = targetFolderName + "\\" + fileInfo.Name;
                    targetDisk.CreateFile(newFileName);
                    using (FsFileStream target = targetDisk.OpenFile(newFileName, true))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
        internal static void ExportFiles(string physicalFolderName, FsDisk sourceDisk, string sourceFolderName)
        {
            // Export files
            foreach (FsFileInfo fileInfo in sourceDisk.GetFiles(sourceFolderName))
            {
                // CreateNew throws IOException when the file already exists, so an export never
                // overwrites a physical file.
                using (FileStream target = new FileStream(physicalFolderName + "\\" + fileInfo.Name, FileMode.CreateNew, FileAccess.Write))
                {
                    using (FsFileStream source = sourceDisk.OpenFile(fileInfo.FullName, false))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
        internal static void ImportFiles(DirectoryInfo dirInfo, FsDisk targetDisk, string folderName)
        {
            foreach (FileInfo fileInfo in dirInfo.EnumerateFiles())
            {
                string newFileName = folderName + "\\" + fileInfo.Name;
                targetDisk.CreateFile(newFileName);
                using(FsFileStream target = targetDisk.OpenFile(newFileName, true))
                {
                    using (FileStream source = fileInfo.OpenRead())
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the table at position 0 of the physical stream. File data begins at
        /// DataStartOffset, and each Start is relative to it. A table that has outgrown that area
        /// must first make room by moving file data to the end.
        /// </summary>
        internal void SaveFileTable()
        {
            // Once the disk has been disposed or finalized there is nothing to save.
            if (FileTable == null)
                return;

            // The table is serialized into memory first, because only then is its size known.
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, FileTable);
            // Here the table no longer fits in front of the file data.
            if (stream.Length > FileTable.DataStartOffset)
            {
                if (FileTable.FileList.First == null)
                {
                    // Without files, no data has to move. Only the offset grows, leaving
                    // ReservedSpaceForGrowing spare bytes for later growth.
                    FileTable.DataStartOffset = checked((int)stream.Length + FsFileTable.ReservedSpaceForGrowing);
                }
                else
                {
                    int newDataStartOffset = checked((int)stream.Length + FsFileTable.ReservedSpaceForGrowing);
                    // Moves the data of the first files to behind the last one, which frees at
                    // least the missing bytes at the front of the data area.
                    MoveNextFilesToTheEnd(FileTable.FileList.First, newDataStartOffset - FileTable.DataStartOffset, _physicalStream, FileTable);

                    // Lowering every Start by the shift keeps each file at the same absolute
                    // position once the offset grows. For example, old offset 4096 and new offset
                    // 6024 give a shift of 1928, so a file at relative 2000 (absolute 6096) ends
                    // up at relative 72.
                    foreach(FsInternalFileInfo fileInfo in FileTable.FileList)
                    {
                        fileInfo.Start -= newDataStartOffset - FileTable.DataStartOffset;
                    }

                    FileTable.DataStartOffset = newDataStartOffset;

                }
                // The table is serialized again so that the stored copy carries the new offset and
                // Start values.
                stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, FileTable);
            }

            stream.Position = 0;
            _physicalStream.Position = 0;
            // The stream is not truncated, so bytes after the table up to DataStartOffset stay as
            // they were.
            stream.CopyTo(_physicalStream);
        }
        private void LoadOrCreateFileTable(Stream physicalStream)
        {
            _physicalStream = physicalStream;
            // An empty stream becomes a new, empty disk, and nothing is written until the table is
            // saved.
            if (_physicalStream.Length == 0)
            {
                FileTable = new FsFileTable();
            }
            else
            {
                // The as cast yields null for a readable object of another type, while unreadable
                // bytes make Deserialize itself throw.
                FileTable = new BinaryFormatter().Deserialize(_physicalStream) as FsFileTable;
                if (FileTable == null)
                    throw new FileFormatException("Physical stream has an invalid format");
            }
        }

        /// <summary>
        /// Frees spaceMissing bytes at startNode. It copies the data of startNode, and of as many
        /// following files as needed, to behind the last file and updates their Start values. The
        /// list stays sorted by Start.
        /// </summary>
        internal static void MoveNextFilesToTheEnd(LinkedListNode<FsInternalFileInfo> startNode, int spaceMissing, Stream physicalStream, FsFileTable fileTable)
        {
            // Find nodes, which will be affected by the move-operation
            // We need to find the minimum bytes and the required filenodes to move, to get at least spaceMissing bytes.
            // This should always get us a node, which has a predecessor node
            LinkedListNode<FsInternalFileInfo> nodeAfterMovedData = startNode;
            Debug.Assert(nodeAfterMovedData != null);

            int nodeCount = 0;
            int bytesToMove = spaceMissing;
            // Each file counts with its data plus the gap up to the next file's start, while the
            // last file counts with its length only. The loop stops once the counted bytes reach
            // spaceMissing.
            while (nodeAfterMovedData != null && bytesToMove > 0)
            {
                int bytesOnCurrentNode = nodeAfterMovedData.Value.Length;
                if (nodeAfterMovedData.Next != null) 
                    bytesOnCurrentNode = nodeAfterMovedData.Next.Value.Start - nodeAfterMovedData.Value.Start;
                bytesToMove -= bytesOnCurrentNode;
                nodeAfterMovedData = nodeAfterMovedData.Next;
                nodeCount++;
            }
            Debug.Assert(nodeCount > 0);

            // Find the file infos which lays behind the nodes found before
            LinkedListNode<FsInternalFileInfo> endNode = nodeAfterMovedData;

            // Find the nodes, which will be moved
            LinkedListNode<FsInternalFileInfo> nodeToMove = startNode;
            Debug.Assert(nodeToMove != null);

            LinkedListNode<FsInternalFileInfo> lastNode = fileTable.FileList.Last;
            // The moved data goes behind the last file plus the reserve. The lower bound keeps
            // every moved Start at least spaceMissing above its old value, so the caller can lower
            // all Starts by that amount without any of them turning negative.
            int possibleStart = lastNode.Value.End + FsFileTable.ReservedSpaceForGrowing;
            if (possibleStart < nodeToMove.Value.Start + spaceMissing) possibleStart = nodeToMove.Value.Start + spaceMissing;
            // This is the distance every moved file shifts. For example, a start of 0 with a last
            // file ending at 10000 gives 10000 + ReservedSpaceForGrowing.
            int bytesToWrite = possibleStart - nodeToMove.Value.Start;
            // endNode is null when every file from startNode on has to move. Their order is then
            // unchanged, so no relinking is needed.
            if (endNode == null )
            {
                CopyData(nodeToMove.Value.Start, lastNode.Value.End - nodeToMove.Value.Start, possibleStart, physicalStream, fileTable.DataStartOffset);
                //Set the start points of all following file nodes
                for (; nodeToMove != null; nodeToMove = nodeToMove.Next)
                {
                    nodeToMove.Value.Start += bytesToWrite;
                }
            }
            else
            {
                Debug.Assert(endNode != null);

                // Copies everything from the first moved file up to where endNode starts, gaps
                // included.
                CopyData(nodeToMove.Value.Start, endNode.Value.Start - nodeToMove.Value.Start, possibleStart, physicalStream, fileTable.DataStartOffset);
                //Set the start points of all moved file nodes + relink their nodes
                while (nodeToMove != endNode)
                {
                    nodeToMove.Value.Start += bytesToWrite;
                    var movedNode = nodeToMove;
                    nodeToMove = nodeToMove.Next;
                    // Next is read before Remove because a removed node loses its links, and since
                    // endNode is not null, nodeToMove never becomes null here. Moved nodes go to
                    // the end of the list, matching their new place behind the last file.
                    nodeToMove.List.Remove(movedNode);
                    nodeToMove.List.AddLast(movedNode);
                }
            }
        }
        internal static void CopyData(int oldPos, int length, int newPos, Stream physicalStream, int dataStartOffset)
        {
            // The target range begins at or behind the end of the source range, so copying forward
            // chunk by chunk never overwrites bytes that have not been read yet.
            Debug.Assert(oldPos + length <= newPos);

            if (length <= 0 || oldPos == newPos)
                return;
            
            // Positions arrive relative to the data area and are turned into absolute stream
            // positions here.
            oldPos += dataStartOffset;
            newPos += dataStartOffset;

            // The buffer is never larger than the data to copy.
            int bufferSize = FsFileTable.BlockCopyBufferSize < length ? FsFileTable.BlockCopyBufferSize : length;
            byte[] buffer = new byte[bufferSize];

            while (length > 0)
            {
                int chunkSize = length < bufferSize ? length : bufferSize;

                physicalStream.Position = oldPos;
                // Any short read throws, including one at the end of the stream.
                if (physicalStream.Read(buffer, 0, chunkSize) < chunkSize)
                    throw new IOException("Failed to read data from physical file");

                physicalStream.Position = newPos;
                physicalStream.Write(buffer, 0, chunkSize);

                oldPos += chunkSize;
                newPos += chunkSize;
                length -= chunkSize;
            }
        }

        /// <summary>
        /// Works depth first: each folder is written before its subfolders, and its files come
        /// after them.
        /// </summary>
        public void TraceFolders(string parentFolder)
        {
            Trace.WriteLine(parentFolder);
            foreach (FsFolderInfo childFolder in GetSubFolders(parentFolder))
            {
                TraceFolders(childFolder.FullName);
            }
            foreach(FsFileInfo fileInfo in GetFiles(parentFolder))
                Trace.WriteLine(fileInfo.FullName + "(" + fileInfo + ")");
        }

        public void TraceDisk()
        {
            Trace.WriteLine("# Folders #");
            TraceFolders("\\");

            FileTable.TraceFileList();
        }
    }
}
