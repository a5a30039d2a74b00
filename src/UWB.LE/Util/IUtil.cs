/*
 * Declares scanning media files, with or without a path, and closing the app.
 */
namespace UWB.Util
{
    public interface IUtil
    {
        void ScanMediaFiles();
        void ScanMediaFiles(string path);
        void CloseApp();
    }
}
