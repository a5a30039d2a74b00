// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android), which cannot run
// here; compiled into the Android head. Forms.Init installs the phone (Phone.cs) as the platform.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;
using Phone = Android.Phone;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new Platform.Android.PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, Platform.Android.Deserializer>();
            // Every alert is printed and then answered on its own after 300 ms: true when it has
            // an Accept button, false otherwise. Xamarin.Forms on Android instead shows a dialog
            // and waits for the user's choice.
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (page, alert) =>
            {
                Console.WriteLine("alert: " + alert.Title + ": " + alert.Message + " [" + (alert.Accept ?? alert.Cancel) + "]");
                // A person takes a moment to read the alert and press its button.
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    alert.SetResult(alert.Accept != null);
                    return false;
                });
            });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>
        /// Only start and appearing events are sent here, and no native views are made, unlike
        /// Xamarin.Forms on Android, which builds renderers and sets them as the activity's
        /// content.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            if (application.MainPage is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) =>
                {
                    navigation.Navigation.NavigationStack[navigation.Navigation.NavigationStack.Count - 2].SendDisappearing();
                    Show(e.Page);
                };
                navigation.Popped += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    Show(navigation.CurrentPage);
                };
            }
            application.SendStart();
            Show(application.MainPage);
        }

        static void Show(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage navigation)
                navigation.CurrentPage.IsPlatformEnabled = true;
            page.SendAppearing();
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Phone.Looper.IsMainThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Light here, whereas Xamarin.Forms on Android follows the device's dark or light
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Phone.Looper.Post(_ => action(), null);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => Phone.Looper.StartTimer(interval, callback);

        public void OpenUriAction(Uri uri) => Console.WriteLine("open: " + uri);

        public void QuitApplication() => Phone.Close();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Returns an empty size request instead of measuring a native view as the Android platform
        /// does.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        // No animation, image download or isolated storage is used by the app.
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Keeps Application.Properties in a file of the app's own folder, as a phone does.</summary>
    class Deserializer : IDeserializer
    {
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PropertyStore.forms");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            if (!File.Exists(FilePath))
                return Task.FromResult<IDictionary<string, object>>(null);
            return Task.FromResult(JsonConvert.DeserializeObject<IDictionary<string, object>>(File.ReadAllText(FilePath)));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(properties));
            return Task.CompletedTask;
        }
    }
}
