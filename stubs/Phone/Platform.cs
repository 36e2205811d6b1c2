// Phone stand-in: the platform services that Xamarin.Forms asks of a phone (no platform for this
// machine is served). One main thread runs a queue of work; timers and the animation ticker post
// to it; sizes are measured from text lengths, good enough for layout.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    class MainQueue : SynchronizationContext
    {
        public readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        public int ThreadId;

        public override void Post(SendOrPostCallback d, object state) => Work.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
    }

    class PhoneTicker : Ticker
    {
        private readonly MainQueue queue;
        private Timer timer;

        public PhoneTicker(MainQueue queue)
        {
            this.queue = queue;
        }

        protected override void EnableTimer() =>
            timer = new Timer(_ => queue.Work.Add(() => SendSignals()), null, 0, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }

    class PhoneInfo : DeviceInfo
    {
        /// <summary>
        /// The screen is fixed at 360 by 640 at scale 1, where a phone reports its own.
        /// </summary>
        public override Size PixelScreenSize => new Size(360, 640);
        public override Size ScaledScreenSize => PixelScreenSize;
        public override double ScalingFactor => 1;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PlatformServices : IPlatformServices
    {
        private readonly MainQueue queue;
        public bool Quit;

        public PlatformServices(MainQueue queue)
        {
            this.queue = queue;
        }

        public bool IsInvokeRequired => Thread.CurrentThread.ManagedThreadId != queue.ThreadId;
        /// <summary>
        /// Always Dark here, where a phone reports the theme set by its user.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => queue.Work.Add(action);
        public Ticker CreateTicker() => new PhoneTicker(queue);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Gives an empty stream without fetching the URI, while the Android platform downloads it.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult(Stream.Null);
        /// <summary>
        /// Throws, while the Android platform returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// Does nothing with the URI, where Android would open it.
        /// </summary>
        public void OpenUriAction(Uri uri) { }
        public void QuitApplication() => Quit = true;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            _ => 14
        };

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => queue.Work.Add(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        /// <summary>
        /// Text is measured at 0.55 of the font size a character and wraps at the width given.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            switch (view)
            {
                case Label label:
                    return text(label.Text, label.FontSize, widthConstraint);
                case Button button:
                    var size = text(button.Text, button.FontSize, double.PositiveInfinity).Request;
                    return new SizeRequest(new Size(Math.Max(size.Width + 20, 50), Math.Max(size.Height + 16, 50)));
                case Entry _:
                case Picker _:
                    return new SizeRequest(new Size(Math.Min(widthConstraint, 200), 40));
                case ProgressBar _:
                    return new SizeRequest(new Size(Math.Min(widthConstraint, 200), 10));
                case Switch _:
                    return new SizeRequest(new Size(50, 30));
                default:
                    return new SizeRequest(new Size(0, 0));
            }
        }

        private static SizeRequest text(string value, double fontSize, double widthConstraint)
        {
            double width = (value ?? "").Length * fontSize * 0.55;
            int lines = double.IsInfinity(widthConstraint) || width <= widthConstraint ? 1 : (int)Math.Ceiling(width / widthConstraint);
            return new SizeRequest(new Size(Math.Min(width, widthConstraint), lines * fontSize * 1.3));
        }
    }
}
