/*
 * Exposes typed app settings as static properties that read and write through whatever
 * IAppSettings implementation the Xamarin.Forms DependencyService resolves. Each property maps to
 * a fixed string key and supplies its own default, so callers get a value even when nothing was
 * stored. The two sync timestamps are stored as Int64 Windows file times and turned back into UTC
 * DateTime values on read. When no service is registered, reads return the default, and writes and
 * clears do nothing.
 */
using System;

using Xamarin.Forms;

namespace CareTour
{
	public static class AppSettings
	{
        public static String Server { get => Get<String>("server", ""); set => Set("server", value); }

        /// <summary>
        /// The port is kept as a string, so the default "7834" comes back as text and callers have
        /// to parse it themselves.
        /// </summary>
        public static String Port { get => Get<String>("port", "7834"); set => Set("port", value); }

        public static DateTime LastSyncDate
        {
            get
            {
                try
                {
                    var filetime = Get<Int64>("lastSyncDate", 0);
                    // A stored 0 means no sync has happened and yields DateTime.MinValue; 0 is
                    // also what an absent key reads as. Any exception while reading or converting
                    // is swallowed with the same result.
                    if (filetime > 0)
                        return DateTime.FromFileTimeUtc(filetime);
                }
                catch { }
                return DateTime.MinValue;
            }
            set
            {
                // ToFileTimeUtc converts a local-kind value to UTC first, so the getter hands back
                // a UTC-kind DateTime even when a local time was assigned.
                var filetime = value.ToFileTimeUtc();
                Set("lastSyncDate", filetime);
            }
        }

        public static bool AutoSyncEnabled { get => Get<bool>("autoSyncEnabled", false); set => Set("autoSyncEnabled", value); }

        public static DateTime LastAutoSyncDate
        {
            get
            {
                try
                {
                    var filetime = Get<Int64>("lastAutoSyncDate", 0);
                    if (filetime > 0)
                        return DateTime.FromFileTimeUtc(filetime);
                }
                catch { }
                return DateTime.MinValue;
            }
            set
            {
                var filetime = value.ToFileTimeUtc();
                Set("lastAutoSyncDate", filetime);
            }
        }

		// convenience methods that call the service
		public static T Get<T>(string name, T defaultValue = default(T))
        {
			var service = DependencyService.Get<IAppSettings>();
			// A null service means nothing is registered, and the caller's default is returned
			// unchanged.
			return service != null ? service.Get<T>(name, defaultValue) : defaultValue;
		}

		// convenience methods that call the service
		public static void Set<T>(string name, T value)
        {
			var service = DependencyService.Get<IAppSettings>();
			if (service != null) service.Set(name, value);
		}

		// clears a set value
		public static void Clear(string name)
        {
			var service = DependencyService.Get<IAppSettings>();
			if (service != null) service.Clear(name);
		}
	}
}
