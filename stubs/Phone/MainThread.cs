// Phone stand-in: the main thread of the phone and the platform services Xamarin.Forms asks of
// it (queue, timers, named sizes, runtime platform), so the app runs headless.
using System.Collections.Concurrent;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CareTour.Phone
{
    public class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<(Action action, bool counts)> queue = new BlockingCollection<(Action, bool)>();
        readonly Thread thread;
        long lastBusy = Environment.TickCount64;
        int running;

        public MainThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public void Enqueue(Action action, bool counts = true)
        {
            if (counts)
                lastBusy = Environment.TickCount64;
            queue.Add((action, counts));
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public void Invoke(Action action)
        {
            if (IsCurrent) { action(); return; }
            var done = new TaskCompletionSource();
            Enqueue(() => { try { action(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); } });
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Idle: nothing queued or running, and nothing was for the given time.</summary>
        public bool IsIdle(int quietMilliseconds) =>
            queue.Count == 0 && running == 0 && Environment.TickCount64 - lastBusy > quietMilliseconds;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (action, counts) in queue.GetConsumingEnumerable())
            {
                Interlocked.Exchange(ref running, 1);
                try { action(); }
                catch (Exception ex) { Console.WriteLine("» Ausnahme: " + ex); }
                finally
                {
                    if (counts)
                        lastBusy = Environment.TickCount64;
                    Interlocked.Exchange(ref running, 0);
                }
            }
        }
    }

    public class PlatformServices : IPlatformServices
    {
        readonly MainThread main;

        public PlatformServices(MainThread main) => this.main = main;

        public bool IsInvokeRequired => !main.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => main.Enqueue(action);

        public Ticker CreateTicker() => new PhoneTicker(main);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => welsaFen.Security.Cryptography.MD5.GetHashString(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Large => 22,
            NamedSize.Title => 24,
            _ => 16,
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Console.WriteLine("» Öffnen: " + uri);

        /// <summary>The number of timers whose callback has not yet returned false.</summary>
        public static int RunningTimers;

        /// <summary>The callback runs on the main thread until it returns false.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            Interlocked.Increment(ref RunningTimers);
            timer = new Timer(_ => main.Enqueue(() =>
            {
                if (timer != null && !callback())
                {
                    timer.Dispose();
                    timer = null;
                    Interlocked.Decrement(ref RunningTimers);
                }
            }, counts: false), null, interval, interval);
        }

        public void QuitApplication() => Console.WriteLine("» App beendet");

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }

    /// <summary>Drives animations as a renderer's frame clock would, every 16 ms.</summary>
    class PhoneTicker : Ticker
    {
        readonly MainThread main;
        Timer timer;

        public PhoneTicker(MainThread main) => this.main = main;

        protected override void EnableTimer() => timer = new Timer(_ => main.Enqueue(() => SendSignals()), null, 0, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
