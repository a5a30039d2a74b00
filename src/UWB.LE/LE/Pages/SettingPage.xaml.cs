/*
 * Mirrors the stored settings in Util.AppData.Setting: the constructor fills the page's controls
 * from them, and the back button writes them back. Any numeric field that fails to parse shows an
 * alert and keeps the page open. Settings are saved only once all three numeric fields parse.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UWB.LE.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingPage : ContentPage
	{
		public SettingPage()
		{
			InitializeComponent();
			
			entMeasureTime.Text = Util.AppData.Setting.MeasureTime.ToString();
			pickerFIR.SelectedIndex = Util.AppData.Setting.FIRIndex;
			swEnableAutoCorrelation.IsToggled = Util.AppData.Setting.EnableAutoCorrelation;
			entAutoCorrelationTime.Text = Util.AppData.Setting.AutoCorrelationTime.ToString();
			entBeepSN.Text = Util.AppData.Setting.BeepSN.ToString();
		}

		protected override bool OnBackButtonPressed()
		{
			base.OnBackButtonPressed();
						
			try
			{
				int measureTime = Convert.ToInt32(entMeasureTime.Text);
				Util.AppData.Setting.MeasureTime = measureTime;
			}
			catch
			{
				DisplayAlert("UWB.LE", "Measure Time error.", "OK");
				// Returning true consumes the back press, so the user stays on the page to correct
				// the value.
				return true;
			}
			try
			{
				double autoCorrelationTime = Convert.ToDouble(entAutoCorrelationTime.Text);
				Util.AppData.Setting.AutoCorrelationTime = autoCorrelationTime;
			}
			catch
			{
				DisplayAlert("UWB.LE", "Auto-Correlation Time error.", "OK");
				return true;
			}
			try
			{
				double beepSN = Convert.ToDouble(entBeepSN.Text);
				Util.AppData.Setting.BeepSN = beepSN;
			}
			catch
			{
				DisplayAlert("UWB.LE", "Beep Auto-Correlation error.", "OK");
				return true;
			}

			// The picker and switch cannot fail to parse, so they are stored only after the
			// numeric checks pass.
			Util.AppData.Setting.FIRIndex = pickerFIR.SelectedIndex;
			Util.AppData.Setting.EnableAutoCorrelation = swEnableAutoCorrelation.IsToggled;
			Util.AppData.Save();

			// Returning false lets the normal back navigation close the page.
			return false;
		}
	}
}
