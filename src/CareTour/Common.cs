/*
 * Collects app-wide constants and formatting helpers: shared image sources, German button and
 * navigation captions, message and intent keys, and a SQL CASE fragment that turns numeric
 * time-type codes into German labels. The SQL_* helpers format dates with the database's own
 * formats for use in queries. The TXT_* helpers produce display text and treat DateTime.MinValue
 * and MaxValue as "no value".
 */
using System;

using Xamarin.Forms;

using CareTour.Data;

namespace CareTour
{
	public static class Common
	{
		public static readonly Boolean NAVIGATION_BACK = false;

		// Thumbprint aus SYVANO-Zertifikat: C2C93A4AF9310452DCA933903B610F7E7D86C694
		public static readonly String CERTIFICATE_THUMBPRINT_SYVANO = "C2C93A4AF9310452DCA933903B610F7E7D86C694";

		public static readonly String WEBSITE = "www.pflegeportal.example";

		/// <summary>
		/// These image sources are created once, when the class is first used, and every page that
		/// shows them shares the same instance.
		/// </summary>
		public static readonly ImageSource Blue = ImageSource.FromFile("blue.png");

		public static readonly ImageSource Marron = ImageSource.FromFile("marron.png");

        public static readonly ImageSource Gray = ImageSource.FromFile("gray.png");

        public static readonly ImageSource Checked = ImageSource.FromFile("ic_checkmark_active.png");

        public static readonly ImageSource Unchecked = ImageSource.FromFile("ic_checkmark_unactive.png");

        public static readonly ImageSource Microphone = ImageSource.FromFile("white_speak.png");

        public static readonly String OK = "OK";

		public static readonly String CANCEL = "Abbrechen";

		public static readonly String BACK = "Zurück";

		public static readonly String NEW = "Neu";

		public static readonly String SAVE = "Speichern";

		public static readonly String PREV_DAY = "Gestern";

        public static readonly String NEXT_DAY = "Morgen";

        public static readonly String MAPS = "Karte anzeigen";

        public static readonly String TOURINFO = "Tour-Info";

        /// <summary>
        /// ORIENTATION is the MessagingCenter message name that Core.SetLandscape and
        /// Core.SetDefaultOrientation send, and LANDSCAPE is one of its payloads.
        /// </summary>
        public static readonly String ORIENTATION = "Orientation";

        public static readonly String PORTRAIT = "Portrait";
        
        public static readonly String LANDSCAPE = "Landscape";

        public static readonly String CHECK_DOCUMENTATION = "CheckDocumentation";

        public static readonly String ACTION_DOCUMENTATION = "de.meltaro.careforms.DOCUMENTATION";

        public static readonly String EXTRA_JSON = "JSON";

        public static readonly String CheckMark = "✓";

        public static readonly String VerticalEllipsis = "⋮";

        public static readonly String Hamburger = "≡";

        /// <summary>
        /// SQL fragment to embed in a SELECT. It reads a column named KEY_Zeittyp, so the query
        /// must expose that column, and a code not listed yields NULL because there is no ELSE.
        /// </summary>
        public static readonly String CASE_KEY_ZEITTYP =
                @"
CASE KEY_Zeittyp
  WHEN 3 THEN 'Kunde'
  WHEN 5 THEN 'Wegezeit'
  WHEN 7 THEN 'Pause'
  WHEN 10 THEN 'Urlaub'
  WHEN 12 THEN 'Krankheit'
  WHEN 14 THEN 'Fortbildung'
  WHEN 16 THEN 'Dienstbesprechung'
  WHEN 18 THEN 'sonstige Arbeitszeit'
  WHEN 20 THEN 'Übergabezeit'
  WHEN 22 THEN 'Büro'
END
";

        public static String SQL_DATE(DateTime date)
        {
            return date.ToString(Database.SQL_DATE_FORMAT);
        }

        public static String SQL_TIME(DateTime date)
        {
            return date.ToString(Database.SQL_TIME_FORMAT);
        }

        public static String SQL_DATE_TIME(DateTime date)
        {
            // Puts exactly one space between the SQL date and the SQL time. Core.Stop compares
            // this text with DATETIME(Anfang) to find the row that Start inserted.
            return SQL_DATE(date) + " " + SQL_TIME(date);
        }

 		 public static String TXT_DATE(DateTime date)
        {
            // MinValue and MaxValue act as "no value" markers and become an empty string instead
            // of a date.
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
                return String.Empty;

            return date.ToString("dd.MM.yyyy");
        }

        public static String TXT_TIME(DateTime date)
        {
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
                return String.Empty;

            return date.ToString("HH:mm:ss");
        }

        public static String TXT_DATE_TIME(DateTime date)
        {
            // For a marker date both halves are empty, so the result is a single space, not an
            // empty string.
            return TXT_DATE(date) + " " + TXT_TIME(date);
        }

        public static String TXT_TIMESPAN(System.TimeSpan timeSpan)
        {
            // Whole hours come from TotalHours, so spans of a day or more do not wrap. For
            // example, 1 day 2 h 5 min 3 s gives TotalHours 26.08, which truncates to 26 and
            // prints "26:05:03".
            return String.Format("{0:00}:{1:00}:{2:00}", Math.Truncate(timeSpan.TotalHours), timeSpan.Minutes, timeSpan.Seconds);
        }
   }
}
