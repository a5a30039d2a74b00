/*
 * Reads and writes files under /mnt/sdcard/Download/UWB.LE using PCLStorage. Each method opens the
 * base folder, creates or opens UWB.LE and then a subfolder (bin, txt or the caller's subPath),
 * and creates or opens the named file, so missing folders and files appear on first use. The
 * Append methods seek to the end and add data, WriteTextFile empties the file before writing, and
 * ReadTextFile returns its first line. All text passes through an ASCII StreamWriter or
 * StreamReader.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using PCLStorage;
using System.IO;


namespace UWB.Util
{
    class UWBStorage
    {
        /// <summary>
        /// Writes the characters as they are into bin/fileName, with no separator; characters
        /// outside ASCII are encoded as '?'.
        /// </summary>
        public async static Task AppendFile(string fileName, char[] data)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync("bin", CreationCollisionOption.OpenIfExists);
            // OpenIfExists keeps existing content, so repeated calls build up data in the same
            // file.
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            // Moves to the end before writing; otherwise the writer would start at offset 0 and
            // overwrite earlier bytes.
            stream.Seek(0, SeekOrigin.End);
            // Disposing the writer also closes the file stream, which has no using of its own.
            using (StreamWriter sw = new StreamWriter(stream, Encoding.ASCII))
            {
                await sw.WriteAsync(data).ConfigureAwait(false);
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Appends one decimal value per line to txt/fileName, so {3, 70} adds the lines "3" and
        /// "70".
        /// </summary>
        public async static Task AppendTextFile(string fileName, ushort[] data)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync("txt", CreationCollisionOption.OpenIfExists);
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            stream.Seek(0, SeekOrigin.End);
            using (StreamWriter sw = new StreamWriter(stream, Encoding.ASCII))
            {
                foreach (ushort n in data)
                    sw.WriteLine(n.ToString());
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Uses the same format as the ushort overload; negative values get a leading minus sign.
        /// </summary>
        public async static Task AppendTextFile(string fileName, short[] data)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync("txt", CreationCollisionOption.OpenIfExists);
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            stream.Seek(0, SeekOrigin.End);
            using (StreamWriter sw = new StreamWriter(stream, Encoding.ASCII))
            {
                foreach (short n in data)
                    sw.WriteLine(n.ToString());
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Uses the same line format; ToString formats each double with the current culture, so the
        /// decimal separator follows the device setting.
        /// </summary>
        public async static Task AppendTextFile(string fileName, double[] data)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync("txt", CreationCollisionOption.OpenIfExists);
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            stream.Seek(0, SeekOrigin.End);
            using (StreamWriter sw = new StreamWriter(stream, Encoding.ASCII))
            {
                foreach (double n in data)
                    sw.WriteLine(n.ToString());
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Works like the previous overload but writes into the caller's subPath folder under
        /// UWB.LE instead of txt.
        /// </summary>
        public async static Task AppendTextFile(string subPath, string fileName, double[] data)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync(subPath, CreationCollisionOption.OpenIfExists);
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            stream.Seek(0, SeekOrigin.End);
            using (StreamWriter sw = new StreamWriter(stream, Encoding.ASCII))
            {
                foreach (double n in data)
                    sw.WriteLine(n.ToString());
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Replaces the file's content with data followed by a line break.
        /// </summary>
        public async static Task WriteTextFile(string subPath, string fileName, string data)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync(subPath, CreationCollisionOption.OpenIfExists);
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            // Truncating to zero length removes the old content, so a shorter text leaves no tail
            // of a longer earlier one.
            stream.SetLength(0);
            using (StreamWriter sw = new StreamWriter(stream, Encoding.ASCII))
            {
                await sw.WriteLineAsync(data);
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Returns only the first line of subPath/fileName; a file that did not exist is created
        /// empty, and reading an empty file returns null.
        /// </summary>
        public async static Task<string> ReadTextFile(string subPath, string fileName)
        {
            string path = "/mnt/sdcard/Download";
            IFolder folder = await FileSystem.Current.GetFolderFromPathAsync(path);
            IFolder folder2 = await folder.CreateFolderAsync("UWB.LE", CreationCollisionOption.OpenIfExists);
            IFolder folder3 = await folder2.CreateFolderAsync(subPath, CreationCollisionOption.OpenIfExists);
            IFile file = await folder3.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);

            string readMessage;
            Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false);
            // Disposing the reader also closes the stream opened above.
            using (StreamReader sr = new StreamReader(stream, Encoding.ASCII))
            {
                readMessage = await sr.ReadLineAsync();
                sr.Close();
                sr.Dispose();
            }
            return readMessage;
        }


    }
}
