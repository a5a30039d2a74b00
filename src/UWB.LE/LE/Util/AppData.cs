/*
 * Keeps the app's settings in one AppSetting object, stored as JSON in a file in the user's
 * documents folder. The Setting property loads it on first use, Load reads it again, and Save
 * writes the cached object, loading it first if nothing is cached. Every read replaces each field
 * except PatientID with fixed values, so PatientID is the only value that survives a save and
 * reload.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace UWB.LE.Util
{
	public static class AppData
    {
        private static AppSetting _Setting = null;
        public static AppSetting Setting
        {
            get
            {
                if (_Setting == null)
                {
                     _Setting = AppSetting.Load(fnSetting);
                }
                return _Setting;
            }
        }

        private static string fnSetting = "UWBSetting.data";
        public static void Load()
        {
            _Setting = AppSetting.Load(fnSetting);
        }

        public static void Save()
        {
            if (_Setting== null)
            {
                _Setting = AppSetting.Load(fnSetting);
            }

            _Setting.Save(fnSetting);
        }
    }

    public class AppSetting
    {
        private AppSetting()
        {
            
        }
        public string PatientID = "";
        public int MeasureTime = 60;
        public int FIRIndex = 2;
        public bool EnableAutoCorrelation = true;
        public double AutoCorrelationTime = 2.5;
        public double BeepSN = 0.75;

        /// <summary>
        /// A missing or unreadable file, or JSON that fails to parse, falls back to a new instance.
        /// JSON that parses to null, such as the text null, falls back to a new instance too.
        /// </summary>
        public static AppSetting Load(string fn)
        {
            AppSetting setting = null;
            try
            {
                setting = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSetting>(File.ReadAllText(GetFilePath(fn)));
            }
            catch
            {
                setting = new AppSetting();
            }
            if (setting == null)
            {
                setting = new AppSetting();
            }
            setting.MeasureTime = 60;
            setting.FIRIndex = 2;
            setting.EnableAutoCorrelation = true;
            setting.AutoCorrelationTime = 2.5;
            setting.BeepSN = 0.75;
            return setting;
        }

        public void Save(string fn)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            File.WriteAllText(GetFilePath(fn),json);
        }

        private static string GetFilePath(string fn)
        {
            // For example, fn UWBSetting.data resolves to a file of that name inside the
            // MyDocuments folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fn);
        }
    }
}
