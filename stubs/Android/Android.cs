// Stand-in for the phone's Android API (Mono.Android), which cannot run here; compiled into the
// Android head. Only the members UWB.LE.Droid calls; the phone itself is in Phone.cs.
using System;

namespace Android.Content
{
    public class Context
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory { get; } = new Java.IO.File("/mnt/sdcard");
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity : Content.Context
    {
        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
        }

        internal void Create(OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void FinishAffinity()
        {
            Phone.Close();
        }
    }

    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();
    }
}

namespace Android.Media
{
    public static class MediaScannerConnection
    {
        /// <summary>
        /// Here this only prints each path; mimeTypes and callback are ignored. Android instead
        /// adds the files to the media store and reports each finished scan to the callback.
        /// </summary>
        public static void ScanFile(Content.Context context, string[] paths, string[] mimeTypes, object callback)
        {
            foreach (var path in paths)
                Console.WriteLine("media scanner: " + path);
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
