// Stand-in for the PCLStorage package (portable file access), which the package registry here does
// not serve. Only the members UWB.LE calls, done through System.IO.
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    /// <summary>
    /// Offers only OpenIfExists, and Folder ignores the option in any case; PCLStorage also has
    /// GenerateUniqueName, ReplaceExisting and FailIfExists.
    /// </summary>
    public enum CreationCollisionOption
    {
        OpenIfExists
    }

    public enum FileAccess
    {
        ReadAndWrite
    }

    public interface IFolder
    {
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
    }

    public interface IFile
    {
        Task<Stream> OpenAsync(FileAccess fileAccess);
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        /// <summary>The folder at that path, or null where there is none.</summary>
        public Task<IFolder> GetFolderFromPathAsync(string path)
        {
            return Task.FromResult<IFolder>(Directory.Exists(path) ? new Folder(path) : null);
        }
    }

    class Folder : IFolder
    {
        readonly string _path;

        public Folder(string path)
        {
            _path = path;
        }

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            return Task.FromResult<IFolder>(new Folder(Directory.CreateDirectory(Path.Combine(_path, desiredName)).FullName));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            var path = Path.Combine(_path, desiredName);
            File.Open(path, FileMode.OpenOrCreate).Dispose();
            return Task.FromResult<IFile>(new PortableFile(path));
        }
    }

    class PortableFile : IFile
    {
        readonly string _path;

        public PortableFile(string path)
        {
            _path = path;
        }

        public Task<Stream> OpenAsync(FileAccess fileAccess)
        {
            return Task.FromResult<Stream>(new FileStream(_path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite));
        }
    }
}
