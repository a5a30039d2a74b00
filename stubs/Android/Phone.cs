// Stand-in for the phone that runs the Android head, which cannot run here; compiled into it. Main
// launches the activity marked MainLauncher, then reads a person's commands from standard input,
// one a line, on the phone's main thread, and prints the screen after each (see the README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Android
{
    static class Phone
    {
        public static readonly Looper Looper = new Looper();
        static readonly BlockingCollection<string> Input = new BlockingCollection<string>();
        static volatile bool _closed;

        static int Main()
        {
            Directory.CreateDirectory("/mnt/sdcard/Download");
            // The app's own folder, where MyDocuments points.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
            SynchronizationContext.SetSynchronizationContext(Looper);
            var stdin = Console.In;
            new Thread(() =>
            {
                for (var line = stdin.ReadLine(); line != null; line = stdin.ReadLine())
                    Input.Add(line);
                Input.CompleteAdding();
            }) { IsBackground = true }.Start();
            Console.SetIn(new InputReader());

            var launcher = Assembly.GetEntryAssembly().GetTypes()
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            ((Activity)Activator.CreateInstance(launcher)).Create(null);
            Looper.Run(TimeSpan.FromMilliseconds(200));
            PrintScreen();

            while (!_closed)
            {
                if (!Input.TryTake(out var line))
                {
                    if (Input.IsCompleted)
                        break;
                    Looper.Run(TimeSpan.FromMilliseconds(20));
                    continue;
                }
                Console.WriteLine("> " + line);
                Command(line.Trim());
                if (_closed)
                    break;
                Looper.Run(TimeSpan.FromMilliseconds(500));
                PrintScreen();
            }

            // The app is closed: pending work gets a moment, then the app goes to sleep.
            _closed = true;
            Looper.Run(TimeSpan.FromSeconds(1.5));
            var sleep = Xamarin.Forms.Application.Current.SendSleepAsync();
            while (!sleep.IsCompleted)
                Looper.Run(TimeSpan.FromMilliseconds(20));
            Console.WriteLine("The app is closed.");
            return 0;
        }

        public static void Close()
        {
            _closed = true;
        }

        static void Command(string line)
        {
            var words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = words.Length > 0 ? words[0] : "";
            var name = words.Length > 1 ? words[1] : "";
            var rest = words.Length > 2 ? words[2] : "";
            var page = CurrentPage;
            switch (verb)
            {
                case "show":
                    return;
                case "tap":
                    if (Find(page, name) is Button button && button.IsEnabled)
                        button.SendClicked();
                    else
                        Console.WriteLine("There is no button " + name + " on the screen.");
                    return;
                case "row":
                    var list = Views(page).OfType<ListView>().FirstOrDefault();
                    if (list != null && int.TryParse(name, out var row) && row >= 0 && row < list.TemplatedItems.Count)
                        list.NotifyRowTapped(row, list.TemplatedItems[row]);
                    else
                        Console.WriteLine("There is no row " + name + " on the screen.");
                    return;
                case "type":
                    if (Find(page, name) is Entry entry)
                        entry.Text = rest;
                    else
                        Console.WriteLine("There is no entry " + name + " on the screen.");
                    return;
                case "pick":
                    if (Find(page, name) is Picker picker && int.TryParse(rest, out var item) && item >= 0 && item < picker.Items.Count)
                        picker.SelectedIndex = item;
                    else
                        Console.WriteLine("There is no item " + rest + " in a picker " + name + " on the screen.");
                    return;
                case "switch":
                    if (Find(page, name) is Switch toggle && (rest == "on" || rest == "off"))
                        toggle.IsToggled = rest == "on";
                    else
                        Console.WriteLine("There is no switch " + name + " on the screen to turn " + rest + ".");
                    return;
                case "back":
                    if (!Xamarin.Forms.Application.Current.MainPage.SendBackButtonPressed())
                        Close();
                    return;
                case "wait":
                    if (double.TryParse(name, out var seconds))
                        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end && !_closed;)
                            Looper.Run(TimeSpan.FromMilliseconds(50));
                    else
                        Console.WriteLine("wait takes seconds.");
                    return;
                case "shot":
                    var canvas = Views(page).OfType<SKCanvasView>().FirstOrDefault();
                    if (canvas == null || name == "")
                    {
                        Console.WriteLine("There is no canvas on the screen, or no file was named.");
                        return;
                    }
                    using (var image = canvas.Snapshot(1080, 720))
                    using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                    using (var file = File.Create(name))
                        png.SaveTo(file);
                    Console.WriteLine("saved " + name);
                    return;
                case "quit":
                    Close();
                    return;
                default:
                    Console.WriteLine("Commands: show, tap NAME, row N, type NAME TEXT, pick NAME N, switch NAME on|off, back, wait SECONDS, shot FILE, quit.");
                    return;
            }
        }

        static Page CurrentPage
        {
            get
            {
                var page = Xamarin.Forms.Application.Current.MainPage;
                return page is NavigationPage navigation ? navigation.CurrentPage : page;
            }
        }

        static Element Find(Page page, string name)
        {
            return Views(page).FirstOrDefault(v => v.StyleId == name);
        }

        /// <summary>The visible views of a page, as a person sees them.</summary>
        static IEnumerable<VisualElement> Views(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.OfType<VisualElement>())
            {
                if (!child.IsVisible)
                    continue;
                yield return child;
                if (!(child is ListView))
                    foreach (var view in Views(child))
                        yield return view;
            }
        }

        static void PrintScreen()
        {
            var page = CurrentPage;
            Console.WriteLine("== " + page.GetType().Name);
            Print(page, "  ");
            Console.WriteLine();
        }

        static void Print(Element element, string indent)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.OfType<VisualElement>())
            {
                var name = string.IsNullOrEmpty(child.StyleId) ? "" : child.StyleId + ": ";
                if (!child.IsVisible)
                {
                    if (name != "")
                        Console.WriteLine(indent + name + "hidden");
                    continue;
                }
                var state = State(child);
                if (state != null)
                    Console.WriteLine(indent + name + state);
                else if (name != "")
                    Console.WriteLine(indent + name + child.GetType().Name);
                if (child is ListView list)
                {
                    for (int i = 0; i < list.TemplatedItems.Count; i++)
                        Console.WriteLine(indent + "  row " + i + ": " + string.Join(" | ", Views(((ViewCell)list.TemplatedItems[i]).View).OfType<Label>().Select(l => l.Text)));
                }
                else if (state == null)
                    Print(child, name == "" ? indent : indent + "  ");
            }
        }

        static string State(VisualElement view)
        {
            switch (view)
            {
                case Button button:
                    return "button \"" + button.Text + "\"" + ColorName(button.TextColor);
                case Label label:
                    return "label \"" + label.Text + "\"" + ColorName(label.TextColor);
                case Entry entry:
                    return "entry \"" + entry.Text + "\"";
                case Switch toggle:
                    return "switch " + (toggle.IsToggled ? "on" : "off");
                case Picker picker:
                    return "picker \"" + picker.SelectedItem + "\"";
                case ActivityIndicator indicator:
                    return "activity indicator " + (indicator.IsRunning ? "running" : "stopped");
                case ListView list:
                    return "list of " + list.TemplatedItems.Count + " rows";
                case SKCanvasView _:
                    return "canvas";
                default:
                    return null;
            }
        }

        static string ColorName(Color color)
        {
            if (color == Color.Default)
                return "";
            var named = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.FieldType == typeof(Color) && (Color)f.GetValue(null) == color);
            return ", " + (named?.Name ?? color.ToHex());
        }

        /// <summary>Standard input for the app's own reads, such as the file chooser's.</summary>
        class InputReader : TextReader
        {
            /// <summary>
            /// Only ReadLine is overridden, so Read and Peek fall back to TextReader's base
            /// versions, which report end of input at once, unlike the console's own standard
            /// input.
            /// </summary>
            public override string ReadLine()
            {
                var line = Input.TryTake(out var text, Timeout.Infinite) ? text : null;
                Console.WriteLine("> " + line);
                return line;
            }
        }
    }

    /// <summary>The phone's main thread: what is posted to it and its timers run in turn.</summary>
    class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly List<(DateTime Due, TimeSpan Interval, Func<bool> Callback)> _timers = new List<(DateTime, TimeSpan, Func<bool>)>();
        readonly Thread _thread = Thread.CurrentThread;

        public bool IsMainThread => Thread.CurrentThread == _thread;

        /// <summary>
        /// Queues the callback to run only inside Run, on the thread that created this Looper,
        /// whereas the base SynchronizationContext.Post hands it to the thread pool at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(() => d(state));
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            // The timer is added only when Run takes this posted action off the queue, so its
            // first firing is one interval after that moment. Xamarin.Forms on Android counts the
            // first interval from the call itself; here, a call made while no Run is going adds
            // the wait until the next Run.
            Post(_ => _timers.Add((DateTime.UtcNow + interval, interval, callback)), null);
        }

        /// <summary>Runs the main thread for that long.</summary>
        public void Run(TimeSpan span)
        {
            var end = DateTime.UtcNow + span;
            for (var now = DateTime.UtcNow; now < end; now = DateTime.UtcNow)
            {
                var due = _timers.FindIndex(t => t.Due <= now);
                if (due >= 0)
                {
                    var timer = _timers[due];
                    _timers.RemoveAt(due);
                    if (timer.Callback())
                        _timers.Add((now + timer.Interval, timer.Interval, timer.Callback));
                    continue;
                }
                var next = _timers.Select(t => t.Due).DefaultIfEmpty(end).Min();
                var wait = (next < end ? next : end) - now;
                if (_queue.TryTake(out var action, wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
                    action();
            }
        }
    }
}
