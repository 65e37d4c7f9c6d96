using System;
using Xamarin.Forms;
using SQLite;

namespace CareTour.Data
{
    /// <summary>
    /// Snapshot of the single row in the system table; every property keeps its value until Reset
    /// runs again.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Zeigt die Datenbank an
        /// </summary>
        public string Database { get; private set; }

        /// <summary>
        /// Ermittelt den Inhalt des MandantID
        /// </summary>
        public Guid MandantID { get; private set; }

        /// <summary>
        /// Ermittelt den externen Server
        /// </summary>
        public string ServerPort { get; private set; }

        /// <summary>
        /// Ermittelt den internen Server
        /// </summary>
        public string InternalServer { get; private set; }

        /// <summary>
        /// Ermittelt das Synchronisationsdatum
        /// </summary>
        public DateTime SyncDate { get; private set; }

        /// <summary>
        /// Ermittelte den Hinweis des letzten Updates
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Ermittelt den Optionenstring
        /// </summary>
        public string Optionen { get; private set; }

        /// <summary>
        /// Optionen holds entries such as "AllowMaps=1;BeepOnTime=0", and this returns the text
        /// after the name and one separator character, or null when nothing matches.
        /// </summary>
        private string ReadOption(string name)
        {
            if (string.IsNullOrEmpty(Optionen))
                return null;

            foreach(string option in Optionen.Split(';'))
            {
                // The match is by prefix and the first entry wins, so a name that starts another
                // option's name can pick up the wrong entry if it comes first.
                if(option.TrimStart().StartsWith(name))
                {
                    // Skips the name plus one separator, so "AllowMaps=1" gives "1"; an entry that
                    // is exactly the name with nothing after it makes Substring throw.
                    return option.TrimStart().Substring(name.Length + 1);
                }
            }

            return null;
        }

        /// <summary>
        /// Ermittelt, ob die Option AutoEnableWifi aktiv ist
        /// </summary>
        public bool AutoEnableWiFi
        {
            get
            {
                string optenableWifi = ReadOption("AutoEnableWiFi");
                if (string.IsNullOrEmpty(optenableWifi))
                    return false;

                // The value must be an integer string; any nonzero number counts as true, and text
                // such as "true" makes Convert.ToInt32 throw a FormatException.
                return Convert.ToBoolean(Convert.ToInt32(optenableWifi));
            }
        }

        /// <summary>
        /// Ermittelt, ob die Option AllowMaps aktiv ist
        /// </summary>
        public bool AllowMaps
        {
            get
            {
                string opt = ReadOption("AllowMaps");
                if (string.IsNullOrEmpty(opt))
                    return false;

                return Convert.ToBoolean(Convert.ToInt32(opt));
            }
        }

        /// <summary>
        /// Ermittelt, ob die Option AllowSpeech aktiv ist
        /// </summary>
        public bool AllowSpeech
        {
            get
            {
                string opt = ReadOption("AllowSpeech");
                if (string.IsNullOrEmpty(opt))
                    return false;

                return Convert.ToBoolean(Convert.ToInt32(opt));
            }
        }

        /// <summary>
        /// Ermittelt, ob die Option BeepOnTime aktiv ist
        /// </summary>
        public bool BeepOnTime
        {
            get
            {
                string opt = ReadOption("BeepOnTime");
                // Unlike the other switches, BeepOnTime defaults to on when the option is absent
                // or empty.
                if (string.IsNullOrEmpty(opt))
                    return true;

                return Convert.ToBoolean(Convert.ToInt32(opt));
            }
        }

        /// <summary>
        /// Ermittelt, ob die Option AutoLeistungen aktiv ist
        /// </summary>
        public bool AutoLeistungen
        {
            get
            {
                string opt = ReadOption("AutoLeistungen");
                if (string.IsNullOrEmpty(opt))
                    return false;

                return Convert.ToBoolean(Convert.ToInt32(opt));
            }
        }

        /// <summary>
        /// Ermittelt, ob die Option HinweisTourenplan aktiv ist
        /// </summary>
        public bool HinweisTourenplan
        {
            get
            {
                string opt = ReadOption("HinweisTourenplan");
                if (string.IsNullOrEmpty(opt))
                    return false;

                return Convert.ToBoolean(Convert.ToInt32(opt));
            }
        }

        readonly CareTour.Data.Database mDatabase;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="Options"/> Klasse.
        /// </summary>
        public Options(CareTour.Data.Database database)
        {
            this.mDatabase = database;
            // Loads the settings at once, so constructing Options blocks on the database query.
            Reset();
        }

        public void Reset()
        {
            // Blocks on the task with Result and uses only the row it returns; if the system table
            // has no row, the item is null and every property gets nz's default.
            ReaderItem item = this.mDatabase.Item("SELECT * FROM system").Result;
            Database = item.String("Database");
            MandantID = item.Guid("MandantID");
            ServerPort = item.String("Server");
            InternalServer = item.String("InternalServer");
            SyncDate = item.DateTime("SyncDate");
            Message = item.String("Message");
            Optionen = item.String("Optionen");
        }
    }
}
