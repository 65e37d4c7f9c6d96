// Phone stand-in: the host's DependencyService parts, doing their work on this machine. The maps
// app, the package installer, the dialer and the other device parts are shown as lines.
using System.Net.NetworkInformation;
using System.Reflection;
using CareTour.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;

namespace CareTour.Phone
{
    /// <summary>Settings kept in a JSON file in the phone's data folder.</summary>
    public class AppSettingsFile : IAppSettings
    {
        readonly string path;
        readonly JObject values;

        public AppSettingsFile(string dataDir)
        {
            path = Path.Combine(dataDir, "settings.json");
            values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            lock (values)
                return values.TryGetValue(key, out var token) ? token.ToObject<T>() : defaultValue;
        }

        public void Set<T>(string key, T value)
        {
            lock (values)
            {
                values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                File.WriteAllText(path, values.ToString());
            }
        }

        public void Clear(string key)
        {
            lock (values)
            {
                values.Remove(key);
                File.WriteAllText(path, values.ToString());
            }
        }
    }

    /// <summary>A SQLite file of that name in the data folder; a new file gets the base tables.</summary>
    public class SQLiteFiles : ISQLite
    {
        readonly string dataDir;

        public SQLiteFiles(string dataDir) => this.dataDir = dataDir;

        public SQLiteConnection GetConnection(string databasename)
        {
            var path = Path.Combine(dataDir, databasename);
            bool isNew = !File.Exists(path);
            var connection = new SQLiteConnection(path);
            if (isNew)
                Database.CreateEmpty(connection);
            return connection;
        }
    }

    public class PhonePlatform : IPlatform
    {
        readonly Action<string> show;

        public PhonePlatform(string dataDir, Action<string> show)
        {
            DatabaseDir = dataDir;
            this.show = show;
        }

        public DateTime LaunchTime { get; } = DateTime.Now;

        public string VersionName => typeof(App).Assembly.GetName().Version.ToString();

        public string DatabaseDir { get; }

        /// <summary>The installed app: its assembly file.</summary>
        public string LocalPath => typeof(App).Assembly.Location;

        public string UpdatePath => Path.Combine(DatabaseDir, "update.apk");

        public void CloseApp() => show("App beendet");

        public void ShowToast(string message) => show("Hinweis: " + message);

        public void InstallUpdate() => show("Installation: " + UpdatePath + " (" + new FileInfo(UpdatePath).Length + " Bytes)");

        public byte[] Compress(byte[] data) => GZip.Compress(data);

        public byte[] Decompress(byte[] data) => GZip.Decompress(data);

        public bool Exists(string path) => File.Exists(path);

        public void CopyFile(string source, string target) => File.Copy(source, target, true);

        public Stream OpenFile(string path, bool writeable) => writeable ? new FileStream(path, FileMode.Create, FileAccess.ReadWrite) : File.OpenRead(path);

        public byte[] ReadFile(string path) => File.ReadAllBytes(path);

        public void SaveFile(string path, byte[] data) => File.WriteAllBytes(path, data);

        public void Maps(string address) => show("Karte: " + address);

        public void Maps(double latitude, double longitude) => show($"Karte: {latitude}, {longitude}");

        public void Navigate(string address) => show("Navigation: " + address);

        public void Navigate(double latitude, double longitude) => show($"Navigation: {latitude}, {longitude}");
    }

    public class PhoneDevice : IDevice
    {
        readonly Action<string> show;

        public PhoneDevice(Action<string> show) => this.show = show;

        public string GetInfo() => $"Device: {Environment.MachineName}\r\nOS: {Environment.OSVersion}\r\nID: {GetID()}";

        public string GetID() => NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(a => a.Trim('0').Length > 0) ?? Environment.MachineName;

        public bool IsWifiConnected() => true;

        public bool IsWifiEnabled() => true;

        public bool EnableWifi() => true;

        public bool DisableWifi() => true;

        public bool IsCameraAuthorized() => true;

        public void OpenSettings() => show("Einstellungen des Geräts");

        public void Beep() => show("Piep");

        public void Vibrate(long milliseconds = 500) => show($"Vibration {milliseconds} ms");
    }

    public class PhoneDialer : IDialer
    {
        readonly Action<string> show;

        public PhoneDialer(Action<string> show) => this.show = show;

        public bool Dial(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
                return false;
            show("Wählen: " + number);
            return true;
        }
    }

    /// <summary>Speech input: the text of the `say` command is the recognised result.</summary>
    public class PhoneSpeech : ISpeech
    {
        Action<string, bool> onResult;

        public bool IsSpeechInputAvailable() => true;

        public void Start(Action<string, bool> onResult, Action<string> error) => this.onResult = onResult;

        public void Stop() => onResult = null;

        public bool Say(string text)
        {
            var callback = onResult;
            if (callback == null)
                return false;
            callback(text, true);
            return true;
        }
    }
}
