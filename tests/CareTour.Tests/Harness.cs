/*
 * Runs the sync server and the phone app as separate dotnet processes and drives the app by text:
 * each command goes to the app's standard input and the next screen is read from its standard
 * output. Office owns the server process and its temporary data folder, and lets tests read and
 * write the server's database directly. Handset owns the app process, locates elements by the
 * numbers printed at the start of screen lines, and wraps the usual sync, PIN and login sequences.
 * Both databases are opened with a fresh SQLite connection per query while the processes keep
 * running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CareTour.Data;
using SQLite;
using Xunit;

namespace CareTour.Tests
{
    /// <summary>
    /// The sync server stand-in on a free localhost port with a temporary data folder, and the app
    /// on the phone stand-in; tests drive the phone by the texts on its screen.
    /// </summary>
    public sealed class Office : IDisposable
    {
        public const string Pin = "1234";
        readonly Process process;

        /// <summary>
        /// A new temporary folder per instance keeps tests from sharing server data.
        /// </summary>
        public string DataDir { get; } = Directory.CreateTempSubdirectory("office").FullName;
        public int Port { get; }
        public string DbPath => Path.Combine(DataDir, "CareTour.db");

        public Office()
        {
            // Binding to port 0 lets the OS choose a free port, which is read and then released
            // for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Handset.Start("SyncServer", $"--data {DataDir} --pin {Pin} --port {Port}");
            string line;
            // The server counts as ready once it prints a line starting with Zertifikat; if its
            // output ends first, line is null and the assert fails.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Zertifikat"))
            {
            }
            Assert.NotNull(line);
        }

        /// <summary>The office's data of Office.sql.</summary>
        public Office Seed()
        {
            // Returns the instance so construction and seeding chain in one using line.
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Office.sql")));
            return this;
        }

        public int Sql(string sql, params object[] args)
        {
            // Each call opens and closes its own connection to the server's database file.
            using var db = new SQLiteConnection(DbPath);
            return db.Execute(sql, args);
        }

        public List<ReaderItem> Rows(string sql, params object[] args) => Read(DbPath, sql, args);

        internal static List<ReaderItem> Read(string path, string sql, object[] args)
        {
            using var db = new SQLiteConnection(path);
            return db.ExecuteReader<ReaderItem>(sql, args);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    public sealed class Handset : IDisposable
    {
        static readonly string Root = FindRoot();
        readonly Process process;
        /// <summary>
        /// Collects every screen read, exposed through All.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        public string DataDir { get; }
        public string Screen { get; private set; }
        public string All => output.ToString();

        /// <summary>The app on the phone stand-in, trusting the office's certificate.</summary>
        public Handset(Office office = null, string dataDir = null)
        {
            // Passing an existing dataDir restarts the app on the same phone data; an office makes
            // the app trust the certificate the server wrote to its data folder. The start screen
            // is read at once so Screen is ready before the first command.
            DataDir = dataDir ?? Directory.CreateTempSubdirectory("phone").FullName;
            process = Start("Phone", $"--data {DataDir}" + (office == null ? "" : $" --trust {Path.Combine(office.DataDir, "server.crt")}"));
            Screen = ReadScreen();
        }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the test output folder to the one holding the solution file; at the
            // filesystem root GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "CareTour.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        internal static Process Start(string project, string arguments)
        {
            // For a base folder such as .../bin/Debug/net10.0/ the trailing slash is trimmed, so
            // the folder is net10.0 and its parent, Debug, names the configuration whose build is
            // started.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            var dll = Path.Combine(Root, "stubs", project, "bin", configuration, "net10.0", project + ".dll");
            // Redirection needs UseShellExecute off; UTF-8 output keeps umlauts in screen texts
            // intact.
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
            };
            return Process.Start(info);
        }

        string ReadScreen()
        {
            var screen = new StringBuilder();
            string line;
            // A screen ends at an empty line or when the output closes.
            while ((line = process.StandardOutput.ReadLine()) != null && line.Length > 0)
                screen.AppendLine(line);
            output.Append(screen);
            // Any screen reporting an exception fails the test at the step that caused it.
            Assert.DoesNotContain("» Ausnahme", screen.ToString());
            return screen.ToString();
        }

        /// <summary>Sends one command and returns the screen it leads to.</summary>
        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            // Screen is updated before returning so Find and Tap work on the latest page.
            return Screen = ReadScreen();
        }

        /// <summary>The number of the first element on the screen whose line holds the text.</summary>
        public int Find(string text)
        {
            foreach (var line in Screen.Split('\n'))
            {
                // A line counts as an element when its first word is a number; for "  12 [Sync]",
                // Find("[Sync]") returns 12, matching only text after the number, and the first
                // such line wins.
                var trimmed = line.TrimStart();
                int space = trimmed.IndexOf(' ');
                if (space > 0 && int.TryParse(trimmed.Substring(0, space), out int n) && trimmed.Substring(space).Contains(text))
                    return n;
            }
            throw new Xunit.Sdk.XunitException($"\"{text}\" not on screen:\n{Screen}");
        }

        public string Tap(string text) => Do($"tap {Find(text)}");

        public string Type(string text, string value) => Do($"type {Find(text)} {value}");

        public string Wait(string text)
        {
            Do("wait " + text);
            Assert.Contains(text, Screen);
            return Screen;
        }

        /// <summary>First sync with the office's PIN.</summary>
        public string FirstSync(Office office)
        {
            Tap("[Sync]");
            // When sync opens the settings page, the host goes into the empty input, and the port
            // field, found by the port it shows, gets the server's port.
            if (Screen.Contains("=== Einstellungen"))
            {
                Type("Eingabe \"\":", "localhost");
                Type(": 7834", office.Port.ToString());
            }
            Wait("PIN eingeben");
            EnterPin(Office.Pin);
            return Wait("Sync erfolgreich abgeschlossen");
        }

        /// <summary>The PIN typed on the PIN page's keypad.</summary>
        public string EnterPin(string pin)
        {
            // Each digit is a separate keypad button labelled with it.
            foreach (var digit in pin)
                Tap($"[{digit}]");
            return Tap("[OK]");
        }

        /// <summary>Anna logged in, her visit at Meier's opened from the tour plan.</summary>
        public string OpenVisit(Office office)
        {
            Login(office, "Anna");
            Tap("[Tourenpl.]");
            return Tap("Meier Kurt");
        }

        /// <summary>Rows of the phone's database.</summary>
        public List<ReaderItem> Rows(string sql, params object[] args) => Office.Read(Path.Combine(DataDir, Database.DefaultFileName), sql, args);

        /// <summary>First sync, then the employee's row tapped on the start page (no PIN).</summary>
        public string Login(Office office, string name)
        {
            FirstSync(office);
            Do("back");
            return Tap($"| {name} |");
        }

        public void Dispose()
        {
            // A second call after the app has ended does nothing; the app gets five seconds to
            // quit on its own before being killed.
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(5000))
                    process.Kill();
            }
        }
    }
}
