// Stand-in for the Xam.Plugin.FilePicker package (the phone's file chooser), which the package
// registry here does not serve. Only the members UWB.LE calls: the chooser asks for a path on
// standard input, one line; an empty line or a missing file cancels the choice.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePicker Current { get; } = new FilePicker();
    }

    public class FilePicker
    {
        public Task<FileData> PickFile()
        {
            Console.WriteLine("Pick a file (a path, or an empty line to cancel):");
            var path = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromResult<FileData>(null);
            return Task.FromResult(new FileData(File.ReadAllBytes(path)));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(byte[] dataArray)
        {
            DataArray = dataArray;
        }

        public byte[] DataArray { get; }
    }
}
