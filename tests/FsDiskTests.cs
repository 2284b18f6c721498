/*
 * Exercises the virtual disk library end to end through FsDisk. Each test builds folders and files
 * with CreateFolder, CreateFile and OpenFile, then checks what listing, reading, reopening,
 * copying or tracing gives back. Most tests share one in-memory disk made per test instance. The
 * reopening, import and export tests also use physical files in a temporary folder, which Dispose
 * deletes. Helpers at the end write and read whole files through FsFileStream and wait on
 * AsyncOperationCompleted for the asynchronous operations. In the paths, a single backslash names
 * the root and full names start with two backslashes, as in \\docs\a.txt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PrinoVik.Test.VirtualFS.Tests
{
    /// <summary>
    /// One test for each operation of the library, through FsDisk as a caller uses it, then the rules the operations rest on.
    /// </summary>
    public class FsDiskTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps the physical files of separate tests, and of separate
        /// runs, from colliding.
        /// </summary>
        private readonly string _tempFolder = Path.Combine(Path.GetTempPath(), "vfs-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts on its own empty disk
        /// held only in memory.
        /// </summary>
        private readonly FsDisk _disk = new FsDisk(new MemoryStream());

        /// <summary>Makes the temporary physical folder of this test.</summary>
        public FsDiskTests()
        {
            // The reopening, import and export tests put their physical files under this folder.
            Directory.CreateDirectory(_tempFolder);
        }

        /// <summary>Closes the disk and removes the temporary physical folder.</summary>
        public void Dispose()
        {
            _disk.Dispose();
            // The recursive delete also removes disk files and exported trees that the tests left
            // behind.
            Directory.Delete(_tempFolder, true);
        }

        /// <summary>
        /// A disk written to a physical file, then to a stream, must give back the same folders and
        /// bytes when opened again.
        /// </summary>
        [Fact]
        public void OpenDisk_ReopenShowsSameFoldersFilesAndBytes()
        {
            string path = Path.Combine(_tempFolder, "disk.vfs");
            using (var disk = new FsDisk(path))
            {
                disk.CreateFolder("\\\\docs\\sub");
                WriteText(disk, "\\\\docs\\sub\\a b.txt", "hello");
                // The test expects a new disk holding one five-byte file to take exactly 0x20000
                // bytes plus those five data bytes.
                Assert.Equal(0x20000 + 5, disk.PhysicalLength);
            }
            using (var disk = new FsDisk(path))
            {
                // The recursive listing from the root gives every folder below it, each parent
                // before its subfolder.
                Assert.Equal(new[] { "\\\\docs", "\\\\docs\\sub" }, disk.GetSubFolders("\\", true).Select(f => f.FullName));
                Assert.Equal("hello", ReadText(disk, "\\\\docs\\sub\\a b.txt"));
            }

            // The stream outlives the disk so its bytes can be handed to a second disk.
            var stream = new MemoryStream();
            using (var disk = new FsDisk(stream))
            {
                WriteText(disk, "\\\\a.txt", "in a stream");
            }
            // ToArray still works after the disk has closed the MemoryStream, and the copy gives
            // the reopened disk a fresh stream.
            using (var disk = new FsDisk(new MemoryStream(stream.ToArray())))
            {
                Assert.Equal("in a stream", ReadText(disk, "\\\\a.txt"));
            }
        }

        /// <summary>
        /// With enough entries the file table outgrows the 0x20000 bytes set aside at the start, so
        /// on reopening the data must begin further in, with no file lost.
        /// </summary>
        [Fact]
        public void Reopen_AfterTableOutgrowsReservedArea_KeepsAllData()
        {
            string path = Path.Combine(_tempFolder, "big.vfs");
            // Each name carries 100 extra characters, so 1000 entries make the table large enough
            // to pass the reserved area.
            string prefix = "\\\\many\\file" + new string('x', 100);
            using (var disk = new FsDisk(path))
            {
                disk.CreateFolder("\\\\many");
                for (int i = 0; i < 1000; i++)
                {
                    WriteText(disk, prefix + i, "data " + i);
                }
            }
            using (var disk = new FsDisk(path))
            {
                // The data start found when opening the file proves that the table did grow past
                // the reserved area.
                Assert.True(disk.FileTable.DataStartOffset > 0x20000);
                for (int i = 0; i < 1000; i++)
                {
                    Assert.Equal("data " + i, ReadText(disk, prefix + i));
                }
            }
        }

        /// <summary>
        /// CreateFolder makes missing parents. RenameFolder moves a whole subtree with its files
        /// and refuses root or a move into its own subtree. RemoveFolder removes everything below.
        /// </summary>
        [Fact]
        public void Folders_CreateWithParentsRenameAndRemove()
        {
            _disk.CreateFolder("\\\\a\\b\\c");
            WriteText(_disk, "\\\\a\\b\\f.txt", "f");

            _disk.RenameFolder("\\\\a\\b", "\\\\x");
            Assert.Equal(new[] { "\\\\a", "\\\\x", "\\\\x\\c" }, _disk.GetSubFolders("\\", true).Select(f => f.FullName));
            Assert.Throws<ArgumentException>(() => _disk.RenameFolder("\\\\x", "\\\\x\\c\\y"));
            Assert.Throws<ArgumentException>(() => _disk.RenameFolder("\\", "\\\\y"));
            // The listing after the two refused renames matches the one before, so a refused
            // rename leaves the tree unchanged.
            Assert.Equal(new[] { "\\\\a", "\\\\x", "\\\\x\\c" }, _disk.GetSubFolders("\\", true).Select(f => f.FullName));
            Assert.Equal("f", ReadText(_disk, "\\\\x\\f.txt"));

            _disk.RemoveFolder("\\\\x");
            Assert.Equal(new[] { "\\\\a" }, _disk.GetSubFolders("\\", true).Select(f => f.FullName));
            // The search from root finds nothing, so removing \\x also removed f.txt, which had
            // moved there with \\a\b.
            Assert.Empty(_disk.FindFiles("\\", "*"));
            Assert.Throws<ArgumentException>(() => _disk.RemoveFolder("\\"));
        }

        /// <summary>
        /// The target \\backup sorts before \\docs, so the new folders land ahead of the source in
        /// the sorted listing while the copy runs; both trees must come out whole.
        /// </summary>
        [Fact]
        public void CopyFolder_ToNameSortingBefore_CopiesFilesAndSubfolders()
        {
            _disk.CreateFolder("\\\\docs\\sub");
            WriteText(_disk, "\\\\docs\\a.txt", "A");
            WriteText(_disk, "\\\\docs\\sub\\c.txt", "C");

            _disk.CopyFolder("\\\\docs", "\\\\backup");

            Assert.Equal(new[] { "\\\\backup", "\\\\backup\\sub", "\\\\docs", "\\\\docs\\sub" }, _disk.GetSubFolders("\\", true).Select(f => f.FullName));
            Assert.Equal("A", ReadText(_disk, "\\\\backup\\a.txt"));
            Assert.Equal("C", ReadText(_disk, "\\\\backup\\sub\\c.txt"));
            Assert.Equal("A", ReadText(_disk, "\\\\docs\\a.txt"));
        }

        /// <summary>
        /// Copying onto a folder that exists throws, and it must throw before any file reaches the
        /// target.
        /// </summary>
        [Fact]
        public void CopyFolder_OntoExistingFolder_IsRefusedBeforeCopying()
        {
            _disk.CreateFolder("\\\\docs");
            _disk.CreateFolder("\\\\backup");
            WriteText(_disk, "\\\\docs\\a.txt", "A");

            Assert.Throws<ArgumentException>(() => _disk.CopyFolder("\\\\docs", "\\\\backup"));
            Assert.Empty(_disk.GetFiles("\\\\backup"));
        }

        /// <summary>
        /// Writing five bytes, then SetLength(3), leaves a three-byte file. Reading from position 1
        /// into a ten-byte buffer returns only the two bytes left, 2 and 3.
        /// </summary>
        [Fact]
        public void FileStream_WritesReadsAndSetsLength()
        {
            _disk.CreateFile("\\\\a.bin");
            using (FsFileStream writer = _disk.OpenFile("\\\\a.bin", true))
            {
                Assert.True(writer.CanWrite);
                writer.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
                Assert.Equal(5, writer.Position);
                writer.SetLength(3);
                writer.Flush();
            }
            using (FsFileStream reader = _disk.OpenFile("\\\\a.bin", false))
            {
                Assert.True(reader.CanRead);
                Assert.False(reader.CanWrite);
                Assert.Equal(3, reader.Length);
                reader.Position = 1;
                var buffer = new byte[10];
                Assert.Equal(2, reader.Read(buffer, 0, buffer.Length));
                Assert.Equal(new byte[] { 2, 3 }, buffer.Take(2));
                Assert.Throws<NotSupportedException>(() => reader.Write(buffer, 0, 1));
            }
        }

        /// <summary>
        /// A stream opened for writing can also read, so rewinding it gives back what it just
        /// wrote.
        /// </summary>
        [Fact]
        public void FileStream_OpenedForWriting_ReadsBackWhatItWrote()
        {
            _disk.CreateFile("\\\\a.txt");
            using (FsFileStream stream = _disk.OpenFile("\\\\a.txt", true))
            {
                byte[] bytes = Encoding.UTF8.GetBytes("hello world");
                stream.Write(bytes, 0, bytes.Length);
                stream.Position = 0;
                Assert.True(stream.CanRead);
                Assert.Equal("hello world", new StreamReader(stream).ReadToEnd());
            }
        }

        /// <summary>
        /// In the first case the 1000-byte file grows to 2000 past a 10-byte neighbour. In the
        /// second the 10-byte file grows to 1500 past a 2000-byte neighbour, which is longer than
        /// the grown file.
        /// </summary>
        [Theory]
        [InlineData(1000, 10, 2000)]
        [InlineData(10, 2000, 1500)]
        public void FileGrowingPastItsNeighbour_BothKeepTheirData(int firstLength, int neighbourLength, int grownLength)
        {
            // The whole grown content is built up front. The first write stores its first
            // firstLength bytes, and the later write appends the rest at the same offsets.
            byte[] first = Bytes(grownLength, 1);
            byte[] neighbour = Bytes(neighbourLength, 2);
            _disk.CreateFile("\\\\first");
            _disk.CreateFile("\\\\neighbour");
            WriteBytes("\\\\first", first, 0, firstLength);
            WriteBytes("\\\\neighbour", neighbour, 0, neighbourLength);

            WriteBytes("\\\\first", first, firstLength, grownLength - firstLength);

            Assert.Equal(first, ReadBytes("\\\\first"));
            Assert.Equal(neighbour, ReadBytes("\\\\neighbour"));
        }

        /// <summary>
        /// CopyFile and RenameFile both work across folders. After the rename and the removal, the
        /// root holds no files and \\docs holds only the moved file.
        /// </summary>
        [Fact]
        public void Files_CopyRenameAndRemove()
        {
            _disk.CreateFolder("\\\\docs");
            WriteText(_disk, "\\\\a.txt", "abc");

            _disk.CopyFile("\\\\a.txt", "\\\\docs\\copy.txt");
            Assert.Equal("abc", ReadText(_disk, "\\\\docs\\copy.txt"));
            _disk.RenameFile("\\\\a.txt", "\\\\docs\\moved.txt");
            _disk.RemoveFile("\\\\docs\\copy.txt");

            Assert.Empty(_disk.GetFiles("\\"));
            Assert.Equal(new[] { "\\\\docs\\moved.txt" }, _disk.GetFiles("\\\\docs").Select(f => f.FullName));
            Assert.Equal("abc", ReadText(_disk, "\\\\docs\\moved.txt"));
        }

        /// <summary>
        /// Without the recursive flag only direct children are listed, so \\a\b is missing from the
        /// first listing. FsFileInfo reports the bare name, the full name, the length and its
        /// ToString form.
        /// </summary>
        [Fact]
        public void Listing_ShowsChildrenAllBelowAndFileInfo()
        {
            _disk.CreateFolder("\\\\a\\b");
            WriteText(_disk, "\\\\a\\f.txt", "12345");

            Assert.Equal(new[] { "a" }, _disk.GetSubFolders("\\").Select(f => f.Name));
            Assert.Equal(new[] { "\\\\a", "\\\\a\\b" }, _disk.GetSubFolders("\\", true).Select(f => f.FullName));
            FsFileInfo file = _disk.GetFiles("\\\\a").Single();
            Assert.Equal("f.txt", file.Name);
            Assert.Equal("\\\\a\\f.txt", file.FullName);
            Assert.Equal(5, file.Length);
            Assert.True(file.TimeModified >= file.TimeCreated);
            Assert.StartsWith("f.txt (Length: 5, Created: ", file.ToString());
        }

        /// <summary>
        /// FindFiles also searches subfolders. It finds s\olddata.txt and skips other.txt, which
        /// lacks "data".
        /// </summary>
        [Fact]
        public void FindFiles_SearchesFolderAndSubfolders()
        {
            _disk.CreateFolder("\\\\d\\s");
            WriteText(_disk, "\\\\d\\mydata.txt", "");
            WriteText(_disk, "\\\\d\\other.txt", "");
            WriteText(_disk, "\\\\d\\s\\olddata.txt", "");

            Assert.Equal(new[] { "\\\\d\\mydata.txt", "\\\\d\\s\\olddata.txt" }, Found("\\\\d", "*data*.txt"));
        }

        /// <summary>
        /// A pattern must match the whole name. "*.txt" rejects x.txt.bak, "myfile.*" rejects
        /// oldmyfile.dat, and "?" stands for exactly one character, so "x?txt" rejects xtxt.
        /// </summary>
        [Fact]
        public void FindFiles_WildcardsMatchTheWholeNameOnly()
        {
            foreach (string name in new[] { "x.txt", "x.txt.bak", "xtxt", "myfile.dat", "oldmyfile.dat" })
            {
                WriteText(_disk, "\\\\" + name, "");
            }

            Assert.Equal(new[] { "\\\\x.txt" }, Found("\\", "*.txt"));
            Assert.Equal(new[] { "\\\\myfile.dat" }, Found("\\", "myfile.*"));
            Assert.Equal(new[] { "\\\\x.txt" }, Found("\\", "x?txt"));
        }

        /// <summary>
        /// The static Import and the asynchronous ImportAsync both copy a physical folder tree,
        /// subfolders included, into an existing virtual folder.
        /// </summary>
        [Fact]
        public async Task Import_CopiesPhysicalTree()
        {
            string source = Path.Combine(_tempFolder, "in");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "A");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "B");
            _disk.CreateFolder("\\\\sync");
            _disk.CreateFolder("\\\\async");

            FsDisk.Import(source, _disk, "\\\\sync");
            // A null error in the completion event means the asynchronous import succeeded.
            Assert.Null(await RunAsync(_disk, () => _disk.ImportAsync(source, "\\\\async")));

            Assert.Equal("A", ReadText(_disk, "\\\\sync\\a.txt"));
            Assert.Equal("B", ReadText(_disk, "\\\\sync\\sub\\b.txt"));
            Assert.Equal("B", ReadText(_disk, "\\\\async\\sub\\b.txt"));
        }

        /// <summary>
        /// Export and ExportAsync write a virtual tree into an existing physical folder. A physical
        /// target that is missing makes the static Export throw ArgumentException at once.
        /// </summary>
        [Fact]
        public async Task Export_WritesPhysicalTree()
        {
            _disk.CreateFolder("\\\\docs\\sub");
            WriteText(_disk, "\\\\docs\\a.txt", "A");
            WriteText(_disk, "\\\\docs\\sub\\b.txt", "B");
            string sync = Directory.CreateDirectory(Path.Combine(_tempFolder, "sync")).FullName;
            string async = Directory.CreateDirectory(Path.Combine(_tempFolder, "async")).FullName;

            FsDisk.Export(sync, _disk, "\\\\docs");
            Assert.Null(await RunAsync(_disk, () => _disk.ExportAsync(async, "\\\\docs")));

            Assert.Equal("A", File.ReadAllText(Path.Combine(sync, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(sync, "sub", "b.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(async, "sub", "b.txt")));
            Assert.Throws<ArgumentException>(() => FsDisk.Export(Path.Combine(_tempFolder, "missing"), _disk, "\\\\docs"));
        }

        /// <summary>
        /// Copy between disks puts the contents of \\docs, not the folder itself, under the target,
        /// so sub\b.txt appears as \\sub\b.txt.
        /// </summary>
        [Fact]
        public async Task Copy_BetweenDisks()
        {
            _disk.CreateFolder("\\\\docs\\sub");
            WriteText(_disk, "\\\\docs\\sub\\b.txt", "B");
            using (var target = new FsDisk(new MemoryStream()))
            {
                target.CreateFolder("\\\\async");

                FsDisk.Copy(_disk, "\\\\docs", target, "\\");
                Assert.Null(await RunAsync(target, () => target.CopyFromAsync(_disk, "\\\\docs", "\\\\async")));

                Assert.Equal("B", ReadText(target, "\\\\sub\\b.txt"));
                Assert.Equal("B", ReadText(target, "\\\\async\\sub\\b.txt"));
            }
        }

        /// <summary>
        /// An asynchronous operation that fails does not throw to its caller. It hands the
        /// exception to the completion event, here the ArgumentException that Export throws for a
        /// missing folder.
        /// </summary>
        [Fact]
        public async Task AsyncOperationCompleted_CarriesTheError()
        {
            Exception error = await RunAsync(_disk, () => _disk.ExportAsync(Path.Combine(_tempFolder, "missing"), "\\"));

            Assert.IsType<ArgumentException>(error);
        }

        /// <summary>
        /// Block returns true when the access is granted. Readers share a file, a writer needs it
        /// unopened, and while a writer holds it both readers and a second writer are refused. Each
        /// Unblock releases one holder, so the writer is admitted only after both readers have
        /// released.
        /// </summary>
        [Fact]
        public void OpenFileRules_BlockRefusesWriterWhileOpenAndReaderWhileWritten()
        {
            var file = new FsInternalFileInfo();
            Assert.True(file.Block(false));
            Assert.True(file.Block(false));
            Assert.False(file.Block(true));
            file.Unblock();
            Assert.False(file.Block(true));
            Assert.True(file.IsOpenForReading);
            file.Unblock();
            Assert.True(file.Block(true));
            Assert.False(file.Block(false));
            Assert.False(file.Block(true));
        }

        /// <summary>
        /// While a file is open, removing or renaming it, or removing or renaming its folder,
        /// throws UnauthorizedAccessException. Once the stream is disposed, the folder can be
        /// removed.
        /// </summary>
        [Fact]
        public void OpenFileRules_OpenFileCannotBeRemovedOrMoved()
        {
            _disk.CreateFolder("\\\\docs");
            WriteText(_disk, "\\\\docs\\a.txt", "A");
            using (_disk.OpenFile("\\\\docs\\a.txt", false))
            {
                Assert.Throws<UnauthorizedAccessException>(() => _disk.RemoveFile("\\\\docs\\a.txt"));
                Assert.Throws<UnauthorizedAccessException>(() => _disk.RenameFile("\\\\docs\\a.txt", "\\\\docs\\b.txt"));
                Assert.Throws<UnauthorizedAccessException>(() => _disk.RemoveFolder("\\\\docs"));
                Assert.Throws<UnauthorizedAccessException>(() => _disk.RenameFolder("\\\\docs", "\\\\x"));
            }
            _disk.RemoveFolder("\\\\docs");
            Assert.Empty(_disk.GetSubFolders("\\"));
        }

        /// <summary>
        /// TraceDisk writes to the Trace listeners. The test expects folder lines ended by '\n',
        /// file lines with FsFileInfo text, and a file list that shows each backslash of a path as
        /// '!' and gives the file's start and length.
        /// </summary>
        [Fact]
        public void Trace_WritesFoldersFilesAndFileList()
        {
            _disk.CreateFolder("\\\\docs");
            WriteText(_disk, "\\\\docs\\a.txt", "A");
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                _disk.TraceDisk();
            }
            finally
            {
                // Removing the listener in finally keeps later trace output out of this writer
                // even if TraceDisk throws.
                Trace.Listeners.Remove(listener);
            }

            string text = writer.ToString();
            Assert.Contains("\\\\docs\n", text);
            Assert.Contains("\\\\docs\\a.txt(a.txt (Length: 1", text);
            Assert.Contains("# File list #\n!!docs!a.txt(Start: 0, Length: 1", text);
        }

        /// <summary>
        /// A path with no leading \\, a single leading backslash, an empty segment, or a '!' or ':'
        /// in a name is refused.
        /// </summary>
        [Theory]
        [InlineData("docs")]
        [InlineData("\\docs")]
        [InlineData("\\\\docs\\\\sub")]
        [InlineData("\\\\do!cs")]
        [InlineData("\\\\do:cs")]
        public void PathRules_MalformedPathIsRefused(string path)
        {
            Assert.Throws<ArgumentException>(() => _disk.CreateFolder(path));
        }

        /// <summary>
        /// A missing file, or a missing parent of a new file, throws KeyNotFoundException. A
        /// missing folder given to a listing or rename throws ArgumentException.
        /// </summary>
        [Fact]
        public void PathRules_MissingFolderOrFileIsRefused()
        {
            Assert.Throws<KeyNotFoundException>(() => _disk.OpenFile("\\\\missing.txt", false));
            Assert.Throws<KeyNotFoundException>(() => _disk.CreateFile("\\\\missing\\a.txt"));
            // ToList forces the enumeration, so the assertion holds whether the check runs on the
            // call or on the first step of enumerating.
            Assert.Throws<ArgumentException>(() => _disk.GetSubFolders("\\\\missing").ToList());
            Assert.Throws<ArgumentException>(() => _disk.RenameFolder("\\\\missing", "\\\\other"));
        }

        /// <summary>Starts an asynchronous operation and waits for its single AsyncOperationCompleted.</summary>
        private static async Task<Exception> RunAsync(FsDisk disk, Action start)
        {
            // Counting the raisings lets the method check that the event fired exactly once.
            int raised = 0;
            var completed = new TaskCompletionSource<Exception>();
            AsyncCompletedEventHandler handler = (sender, e) =>
            {
                raised++;
                completed.TrySetResult(e.Error);
            };
            // The handler is attached before the operation starts, so a completion that fires at
            // once is not missed.
            disk.AsyncOperationCompleted += handler;
            start();
            // The 30-second delay bounds the wait. If the delay wins the race, the assertion fails
            // instead of the test hanging.
            Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(30000)));
            disk.AsyncOperationCompleted -= handler;
            Assert.Equal(1, raised);
            // The task has already completed here, so Result does not block. It holds the error
            // from the event, or null on success.
            return completed.Task.Result;
        }

        /// <summary>Returns the full names that FindFiles gives, in ordinal order.</summary>
        private string[] Found(string folder, string pattern)
        {
            // The result is sorted ordinally, so the assertions do not depend on the order
            // FindFiles returns.
            return _disk.FindFiles(folder, pattern).Select(f => f.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>Makes length bytes counting up from seed.</summary>
        private static byte[] Bytes(int length, int seed)
        {
            // Each value is cast to a byte, so the count wraps: Bytes(3, 254) gives 254, 255, 0.
            return Enumerable.Range(seed, length).Select(i => (byte)i).ToArray();
        }

        /// <summary>Writes count bytes of data, from offset, at that offset of an existing file.</summary>
        private void WriteBytes(string name, byte[] data, int offset, int count)
        {
            using (FsFileStream stream = _disk.OpenFile(name, true))
            {
                // The write goes to the same offset in the file as in data, so successive calls
                // with growing offsets build the file to equal data.
                stream.Position = offset;
                stream.Write(data, offset, count);
            }
        }

        /// <summary>Reads a whole file.</summary>
        private byte[] ReadBytes(string name)
        {
            using (FsFileStream stream = _disk.OpenFile(name, false))
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>Creates a file holding text.</summary>
        private static void WriteText(FsDisk disk, string name, string text)
        {
            // CreateFile runs first because the file must already exist before OpenFile can open
            // it for writing.
            disk.CreateFile(name);
            using (FsFileStream stream = disk.OpenFile(name, true))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>Reads a whole file as text.</summary>
        private static string ReadText(FsDisk disk, string name)
        {
            // Disposing the reader also disposes the FsFileStream, which releases the file for
            // later writers and removals.
            using (var reader = new StreamReader(disk.OpenFile(name, false)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
