/*
 * On creation, sets up Xamarin.Forms with this activity and its bundle, then loads a new App as
 * the running application.
 */
using Android.App;
using Android.OS;

namespace UWB.LE.Droid
{
	[Activity(Label = "UWB.LE", MainLauncher = true)]
	public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			global::Xamarin.Forms.Forms.Init(this, bundle);
			LoadApplication(new App());
		}
	}
}
