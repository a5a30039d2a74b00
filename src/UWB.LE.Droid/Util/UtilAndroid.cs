/*
 * Provides the Android implementation of IUtil, registered with Xamarin.Forms through the assembly
 * Dependency attribute so shared code can resolve it. Two overloads pass files under
 * Download/UWB.LE on external storage to the Android media scanner for indexing, and a third
 * method closes the app through the current Forms activity.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Media;
using UWB.Util;

[assembly: Xamarin.Forms.Dependency(typeof(UWB.LE.Droid.Util.UtilAndroid))]

namespace UWB.LE.Droid.Util
{
	class UtilAndroid : IUtil
	{
		void IUtil.ScanMediaFiles()
		{
			var externalStorageState = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
			var path = Path.Combine(externalStorageState, "Download");

			// Each missing directory level ends the scan quietly; nothing is created.
			if (!Directory.Exists(path)) {
				return;
			}

			path = Path.Combine(path, "UWB.LE");
			if (!Directory.Exists(path)) {
				return;
			}

			// Rraw
			var path1 = Path.Combine(path, "raw");
			if (Directory.Exists(path1)) {
				// GetFiles is not recursive, so files in nested folders are skipped. Null MIME
				// types and a null callback let the scanner infer types and report nothing back.
				string[] allFiles = Directory.GetFiles(path1);

				MediaScannerConnection.ScanFile(
					global::Android.App.Application.Context,
					allFiles, null, null);
			}

			// bin
			var path2 = Path.Combine(path, "bin");
			if (Directory.Exists(path2)) {
				String[] allFiles = Directory.GetFiles(path2);

				MediaScannerConnection.ScanFile(
					global::Android.App.Application.Context,
					allFiles, null, null);
			}

			// txt
			var path3 = Path.Combine(path, "txt");
			if (Directory.Exists(path3)) {
				string[] allFiles = Directory.GetFiles(path3);

				MediaScannerConnection.ScanFile(
					 global::Android.App.Application.Context,
					 allFiles, null, null);
			}
		}

		void IUtil.ScanMediaFiles(string path)
		{
			var externalStorageState = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
			var path1 = Path.Combine(externalStorageState, "Download");

			if (!Directory.Exists(path1))
				return;

			path1 = Path.Combine(path1, "UWB.LE");
			if (!Directory.Exists(path1))
				return;

			// For example, "raw" resolves to .../Download/UWB.LE/raw, one of the folders the other
			// overload scans.
			var pathDir = Path.Combine(path1, path);
			if (Directory.Exists(pathDir)) {
				var allFiles = Directory.GetFiles(pathDir);
				MediaScannerConnection.ScanFile(
					global::Android.App.Application.Context,
					allFiles, null, null);
			}
		}

		//https://stackoverflow.com/questions/4530714/android-closing-an-application-when-back-button-is-pressed
		void IUtil.CloseApp()
		{
			// FinishAffinity closes this activity and the ones below it in the task that share its
			// affinity.
			Activity activity = (Activity)Xamarin.Forms.Forms.Context;
			activity.FinishAffinity();
		}
	}
}
