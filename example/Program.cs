using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PrinoVik.Test.VirtualFS.Example
{
    /// <summary>
    /// Creates or reopens a disk in the physical file given as the argument, writes \\docs\hello.txt,
    /// reads it back and prints the listing of \\docs.
    /// </summary>
    public static class Program
    {
        /// <summary>The example's entry point.</summary>
        /// <param name="args">The physical file of the disk.</param>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono PrinoVik.Test.VirtualFS.Example.exe DISKFILE");
                return 1;
            }
            bool reopened = File.Exists(args[0]);
            using (var disk = new FsDisk(args[0]))
            {
                //// CreateFolder refuses an existing folder; RemoveFile ignores a missing file.
                if (!disk.GetSubFolders("\\").Any(f => f.Name == "docs"))
                    disk.CreateFolder("\\\\docs");
                if (reopened)
                {
                    Console.WriteLine("Reopened " + args[0] + ", holding:");
                    PrintListing(disk);
                }
                disk.RemoveFile("\\\\docs\\hello.txt");
                disk.CreateFile("\\\\docs\\hello.txt");
                using (FsFileStream stream = disk.OpenFile("\\\\docs\\hello.txt", true))
                {
                    byte[] text = Encoding.UTF8.GetBytes("Hello from " + DateTime.Now);
                    stream.Write(text, 0, text.Length);
                }
                using (var reader = new StreamReader(disk.OpenFile("\\\\docs\\hello.txt", false)))
                {
                    Console.WriteLine("Read back: " + reader.ReadToEnd());
                }
                Console.WriteLine("Listing of \\\\docs:");
                PrintListing(disk);
            }
            return 0;
        }

        /// <summary>Prints every file of \\docs with its FsFileInfo.</summary>
        /// <param name="disk">The open disk.</param>
        private static void PrintListing(FsDisk disk)
        {
            foreach (FsFileInfo file in disk.GetFiles("\\\\docs"))
            {
                Console.WriteLine("  " + file.FullName + ": " + file);
            }
        }
    }
}
