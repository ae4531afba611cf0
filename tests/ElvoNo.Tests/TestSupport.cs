/*
 * Shared helpers for the tests. StandIn runs a local Python server that answers the MusicLink,
 * Spotify oEmbed and iTunes lookup addresses, and UseForServices points three environment
 * variables at it. Ui reads private form fields and pumps the message loop so awaited work can
 * finish on the test thread. AppFiles clears the program's files and resets the global language,
 * theme and synchronization context before a form test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Forms and the static theme and language state are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvoNo.Tests
{
    /// <summary>
    /// Runs stubs/musiclink_stub.py on a free port; Shared is the instance the three service
    /// settings point at for the whole test run.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public const string Key = "test-key";
        private static StandIn _shared;
        private readonly Process _process;
        /// <summary>
        /// Counts the server's stderr lines that mention /resolve. These lines arrive on an event
        /// thread, hence Interlocked.
        /// </summary>
        private int _resolveRequests;
        public string BaseUrl { get; private set; }
        public int ResolveRequests { get { return _resolveRequests; } }

        /// <summary>
        /// quota, when given, is passed to the script as one more argument.
        /// </summary>
        public StandIn(string key, int? quota = null)
        {
            string script = Path.Combine(RepositoryRoot(), "stubs", "musiclink_stub.py");
            // -u turns off Python's output buffering, so the address line is not held back.
            var start = new ProcessStartInfo("python3", "-u \"" + script + "\" 0 " + key + (quota.HasValue ? " " + quota.Value : string.Empty))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(start);
            _process.ErrorDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("/resolve")) Interlocked.Increment(ref _resolveRequests); };
            _process.BeginErrorReadLine();
            // Blocks until the script prints its base URL as the first line of standard output.
            BaseUrl = _process.StandardOutput.ReadLine();
        }

        public static StandIn Shared
        {
            get
            {
                // Created on first read and reused for the run; the process is killed when the
                // test process exits.
                if (_shared != null) return _shared;
                _shared = new StandIn(Key);
                _shared.UseForServices();
                AppDomain.CurrentDomain.ProcessExit += delegate { _shared.Dispose(); };
                return _shared;
            }
        }

        /// <summary>
        /// Call this again after redirecting any variable to another server.
        /// </summary>
        public void UseForServices()
        {
            Environment.SetEnvironmentVariable("MUSICLINK_API_URL", BaseUrl + "/v2");
            Environment.SetEnvironmentVariable("SPOTIFY_OEMBED_URL", BaseUrl + "/oembed");
            Environment.SetEnvironmentVariable("ITUNES_LOOKUP_URL", BaseUrl + "/lookup");
        }

        /// <summary>
        /// InvalidOperationException is ignored for a process that can no longer be queried.
        /// </summary>
        public void Dispose() { try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { } }

        private static string RepositoryRoot()
        {
            // Walks up from the output folder to the folder holding stubs/musiclink_stub.py.
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "musiclink_stub.py"))) directory = directory.Parent;
            return directory.FullName;
        }
    }

    internal static class Ui
    {
        public static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name and casts it; a wrong name or type throws and
            // fails the test.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Yields every descendant control depth-first, each parent before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var nested in All(child)) yield return nested;
            }
        }

        /// <summary>
        /// First throws if no button has exactly this text.
        /// </summary>
        public static Button Button(Control root, string text) { return All(root).OfType<Button>().First(button => button.Text == text); }

        /// <summary>
        /// Awaited lookups resume through the forms context, so the queue is pumped until the
        /// condition holds.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int timeoutMilliseconds = 30000)
        {
            // Calls Application.DoEvents every 10 ms so queued continuations run here, and throws
            // TimeoutException after 30 s by default.
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void UseFormsContext()
        {
            // Installed only when absent, so repeated resets keep a single context.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
    }

    /// <summary>
    /// The main window keeps its files next to the executable, here the test output folder.
    /// </summary>
    internal static class AppFiles
    {
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Path(string name) { return System.IO.Path.Combine(Dir, name); }

        /// <summary>
        /// Deletes the four files the program keeps beside the binary and writes config.ini when
        /// given. It then sets German, default theme colours and the forms context.
        /// </summary>
        public static PortableStorage Reset(string config = null)
        {
            foreach (var name in new[] { "config.ini", "cache.json", "album-cache.json", "theme-presets.json" })
                if (File.Exists(Path(name))) File.Delete(Path(name));
            if (config != null) File.WriteAllText(Path("config.ini"), config);
            L.SetLanguage("de");
            Theme.Current = ThemePalette.Defaults();
            Ui.UseFormsContext();
            return new PortableStorage(Dir);
        }

        public static string TempDir()
        {
            // A GUID in N format gives each test its own folder.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elvono-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
