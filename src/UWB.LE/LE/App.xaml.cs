/*
 * Sets up the Xamarin.Forms application: loads its XAML, then shows MainPage inside a
 * NavigationPage so other pages can be pushed on top; the start, sleep and resume hooks do
 * nothing.
 */
using Xamarin.Forms;

using Xamarin.Forms.Xaml;

using UWB.Util;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace UWB.LE
{
	public partial class App : Application
	{
        public App ()
		{
			InitializeComponent();
			MainPage = new NavigationPage(new MainPage());
		}

		protected override void OnStart ()
		{

		}

		protected override void OnSleep ()
		{

		}

		protected override void OnResume ()
		{


		}
    }
}
