// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Forms, Xamarin.Forms.Platform.Android):
// Forms.Init gives Forms its platform services, device info and system styles; the main thread is
// a queue that the text screen pumps; LoadApplication hands the app to the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    /// <summary>
    /// Start-up of Forms on Android.
    /// </summary>
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            // The idiom is fixed to Phone in this stub; Xamarin.Forms on Android chooses Phone or
            // Tablet from the device's screen size.
            Device.SetIdiom(TargetIdiom.Phone);
            // Flow direction is fixed to left-to-right here; Xamarin.Forms reads it from the
            // layout direction of the device's configuration.
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            if (!IsInitialized)
            {
                // Scans the loaded assemblies; this also hands their [assembly: Dependency] to
                // DependencyService.
                Registrar.RegisterAll(new Type[0]);
                DependencyService.Register<ISystemResourcesProvider, AndroidSystemResourcesProvider>();
            }
            // DependencyService keeps the first scan only: the head's implementations are added here
            // in case something asked it before the head was loaded.
            MethodInfo register = typeof(DependencyService).GetMethods().First(m => m.Name == "Register" && m.GetGenericArguments().Length == 1);
            foreach (var dependency in activity.GetType().Assembly.GetCustomAttributes<DependencyAttribute>())
            {
                var implementor = (Type)typeof(DependencyAttribute).GetProperty("Implementor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(dependency);
                register.MakeGenericMethod(implementor).Invoke(null, null);
            }
            IsInitialized = true;
        }
    }

    /// <summary>
    /// The phone's screen: 1080x1920 pixels at density 2.625, portrait.
    /// </summary>
    sealed class AndroidDeviceInfo : DeviceInfo
    {
        const double Density = 2.625;

        public AndroidDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        /// <summary>
        /// A fixed 1080x1920 size in this stub, unlike Xamarin.Forms, which reads the display
        /// metrics of the real device.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(1080 / Density, 1920 / Density);

        public override double ScalingFactor => Density;
    }

    /// <summary>
    /// The system styles behind Device.Styles, sized as Android's text appearances.
    /// </summary>
    sealed class AndroidSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = LabelStyle(24),
                [Device.Styles.SubtitleStyleKey] = LabelStyle(16),
                [Device.Styles.BodyStyleKey] = LabelStyle(14),
                [Device.Styles.CaptionStyleKey] = LabelStyle(12),
                [Device.Styles.ListItemTextStyleKey] = LabelStyle(16),
                [Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14),
            };
        }

        static Style LabelStyle(double size) => new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
    }

    /// <summary>
    /// Forms' view of the phone. Work for the main thread goes to the MainThread queue.
    /// </summary>
    sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        /// <summary>
        /// Always false here, so Device.BeginInvokeOnMainThread queues work even from the main
        /// thread; Xamarin.Forms compares the current looper with Android's main looper.
        /// </summary>
        public bool IsInvokeRequired => false;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme
            => (Android.App.Application.Context.Resources.Configuration.UiMode & UiMode.NightMask) == UiMode.NightYes ? OSAppTheme.Dark : OSAppTheme.Light;

        /// <summary>
        /// Work is not run by an Android Handler, as in Xamarin.Forms, but waits in MainThread's
        /// queue until its owner calls RunPending.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);

        public Ticker CreateTicker() => new QueueTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return useOldSizes ? 9 : 10;
                case NamedSize.Small: return useOldSizes ? 12 : 14;
                case NamedSize.Medium: return useOldSizes ? 14 : 17;
                case NamedSize.Large: return useOldSizes ? 18 : 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var memory = new MemoryStream();
                await response.Content.CopyToAsync(memory).ConfigureAwait(false);
                memory.Position = 0;
                return memory;
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage();

        /// <summary>
        /// Only prints the URI in this stub; Xamarin.Forms starts an Android view intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.Out.WriteLine("OPEN " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            // The callback reaches the main thread only when the queue is pumped, so the next
            // interval starts after the callback has run rather than when the timer first fired.
            timer = new Timer(_ => MainThread.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    lock (timers)
                    {
                        timers.Remove(timer);
                        timer.Dispose();
                    }
            }));
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication()
        {
            Console.Out.WriteLine("QUIT");
        }

        /// <summary>
        /// A size estimate from the text and font size: about half an em per character, lines of
        /// 1.2 em, wrapped to the width; touch controls are at least 48 high.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text;
            double fontSize;
            bool touch = true;
            switch (view)
            {
                case Label label: text = label.FormattedText?.ToString() ?? label.Text; fontSize = label.FontSize; touch = false; break;
                case Button button: text = button.Text; fontSize = button.FontSize; break;
                case Entry entry: text = string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text; fontSize = entry.FontSize; break;
                case Editor editor: text = editor.Text; fontSize = editor.FontSize; break;
                case Picker picker: text = picker.SelectedItem?.ToString() ?? picker.Title; fontSize = picker.FontSize; break;
                case DatePicker date: text = date.Date.ToString(date.Format); fontSize = date.FontSize; break;
                case TimePicker time: text = DateTime.Today.Add(time.Time).ToString(time.Format); fontSize = time.FontSize; break;
                default: return new SizeRequest(new Size(40, 40));
            }
            text = text ?? "";
            double charWidth = fontSize * 0.5;
            double width = text.Split('\n').Max(l => l.Length) * charWidth;
            double lines = 0;
            foreach (string line in text.Split('\n'))
                lines += double.IsInfinity(widthConstraint) || widthConstraint <= 0 ? 1 : Math.Max(1, Math.Ceiling(line.Length * charWidth / widthConstraint));
            if (!double.IsInfinity(widthConstraint) && widthConstraint > 0)
                width = Math.Min(width, widthConstraint);
            double height = lines * fontSize * 1.2;
            if (touch)
                height = Math.Max(height, 48);
            return new SizeRequest(new Size(width, height), new Size(Math.Min(width, charWidth), Math.Min(height, fontSize * 1.2)));
        }

        /// <summary>
        /// Animation clock: while running it posts a signal to the main thread every 16 ms.
        /// </summary>
        sealed class QueueTicker : Ticker
        {
            Timer timer;
            int pending;

            protected override void EnableTimer()
            {
                timer = new Timer(_ =>
                {
                    // One signal waits in the queue at most, however long the queue goes unpumped.
                    if (Interlocked.Exchange(ref pending, 1) == 0)
                        MainThread.Post(() =>
                        {
                            Interlocked.Exchange(ref pending, 0);
                            SendSignals();
                        });
                }, null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// The app's private store: the isolated folder under the device folder.
        /// </summary>
        sealed class FolderStorage : IIsolatedStorageFile
        {
            static string Root
            {
                get
                {
                    string dir = Environment.GetEnvironmentVariable("RCLIPOLOG_DEVICE_DIR");
                    if (string.IsNullOrEmpty(dir))
                        dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rclipolog-device");
                    dir = Path.Combine(dir, "isolated");
                    Directory.CreateDirectory(dir);
                    return dir;
                }
            }

            static string Full(string path) => Path.Combine(Root, path);

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
                => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
                => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The main thread's message queue. Anything posted runs when the owner of the main thread (the
    /// text screen) pumps it with RunPending.
    /// </summary>
    public static class MainThread
    {
        static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        public static void Post(Action action) => queue.Enqueue(action);

        /// <summary>
        /// Runs the queued actions (and those they queue) on the caller's thread; true if any ran.
        /// </summary>
        public static bool RunPending()
        {
            bool ran = false;
            while (queue.TryDequeue(out Action action))
            {
                ran = true;
                action();
            }
            return ran;
        }
    }

    /// <summary>
    /// The activity that hosts a Forms application.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static Application LoadedApplication { get; private set; }

        protected void LoadApplication(Application application)
        {
            LoadedApplication = application ?? throw new ArgumentNullException(nameof(application));
            Application.Current = application;
            // Start is sent as soon as the app is loaded here; Xamarin.Forms sends it from the
            // activity's start lifecycle.
            application.SendStart();
        }

        protected override void OnResume()
        {
            base.OnResume();
            LoadedApplication?.SendResume();
        }
    }
}
