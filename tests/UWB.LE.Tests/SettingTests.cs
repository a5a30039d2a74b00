/*
 * Checks AppSetting's file round trip: a missing file, broken JSON, empty text or a JSON null all
 * give the defaults, and Save then Load brings back the patient ID but not a changed measure time
 * or FIR index.
 */
using System;
using System.IO;
using UWB.LE.Util;
using Xunit;

namespace UWB.LE.Tests
{
    public class SettingTests
    {
        [Fact]
        public void OnlyThePatientIdComesBackAndABadFileGivesTheDefaults()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".data");
            var setting = AppSetting.Load(file);
            // The defaults, in order: empty patient ID, measure time 60, FIR choice 2,
            // auto-correlation on, 2.5 seconds, beep level 0.75.
            Assert.Equal(("", 60, 2, true, 2.5, 0.75), (setting.PatientID, setting.MeasureTime, setting.FIRIndex, setting.EnableAutoCorrelation, setting.AutoCorrelationTime, setting.BeepSN));

            setting.PatientID = "P-9";
            setting.MeasureTime = 30;
            setting.FIRIndex = 0;
            setting.Save(file);
            var loaded = AppSetting.Load(file);
            // MeasureTime and FIRIndex come back as their defaults although both were changed
            // before Save.
            Assert.Equal(("P-9", 60, 2), (loaded.PatientID, loaded.MeasureTime, loaded.FIRIndex));

            foreach (var text in new[] { "{ not json", "", "null" })
            {
                File.WriteAllText(file, text);
                Assert.Equal(("", 60), (AppSetting.Load(file).PatientID, AppSetting.Load(file).MeasureTime));
            }
        }
    }
}
