/*
 * Binds one form page's input controls to the field dictionary of a PflegeProzess record. Controls
 * sit in per-kind dictionaries keyed by number, and each kind maps to a field key made of a prefix
 * plus that number, such as Chk3 or Date12. Load picks the record, FillFields copies stored values
 * into the controls, and SaveFields copies them back and saves the record.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.InputKit;
using CheckBox = Plugin.InputKit.Shared.Controls.CheckBox;
using CareTour.Data;
using Xamarin.Forms;

namespace CareTour
{
	public class FormularSeite
	{
		public string Kennung { get; private set; }
		/// <summary>
		/// Filled by FormularBase's builder methods; the key number becomes part of the field name.
		/// </summary>
		public Dictionary<int, CheckBox> chk = new Dictionary<int, CheckBox>();
		public Dictionary<int, DatePicker> date = new Dictionary<int, DatePicker>();
		public Dictionary<int, TimePicker> time = new Dictionary<int, TimePicker>();
		public Dictionary<int, Entry> txt = new Dictionary<int, Entry>();
		public Dictionary<int, Editor> mem = new Dictionary<int, Editor>();
		/// <summary>
		/// Unlike the numbered maps, these keys are used as field names unchanged.
		/// </summary>
		public Dictionary<string, Editor> edit = new Dictionary<string, Editor>();
		public View Content;
		public PflegeProzess PflegeProzess;

		public FormularSeite(string kennung)
		{
			this.Kennung = kennung;
		}

		/// <summary>
		/// Reads through to the current record, so PflegeProzess must be set, by Load or NewFields,
		/// before FillFields or SaveFields runs.
		/// </summary>
		Dictionary<string, object> fields { get { return PflegeProzess.fields; } }
		
		public void FillFields()
		{
			foreach (int key in chk.Keys)
			{
				fields.TryGetValue(String.Format("Chk{0}", key), out var value);
				chk[key].IsChecked = nz.Bool(value);
			}
			foreach (int key in date.Keys)
			{
				fields.TryGetValue(String.Format("Date{0}", key), out var value);
				DateTime dt = nz.DateTime(value);
				DatePicker entry = date[key];
				entry.Date = nz.DateTime(value).Date;
				// A stored DateTime.MinValue shows the placeholder format "..." instead of a date;
				// FormularBase's DateSelected handler switches the format back when a date is
				// picked.
				if (dt == DateTime.MinValue) entry.Format = "..."; else entry.Format = "dd.MM.yyyy";
			}
			foreach (int key in time.Keys)
			{
				fields.TryGetValue(String.Format("Time{0}", key), out var value);
				DateTime dt = nz.DateTime(value);
				TimePicker entry = time[key];
				entry.Time = dt.TimeOfDay;
				if (dt == DateTime.MinValue) entry.Format = "..."; else entry.Format = "HH:mm";
			}
			foreach (int key in txt.Keys)
			{
				fields.TryGetValue(String.Format("Txt{0}", key), out var value);
				txt[key].Text = nz.String(value);
			}
			foreach (int key in mem.Keys)
			{
				fields.TryGetValue(String.Format("Mem{0}", key), out var value);
				mem[key].Text = nz.String(value);
			}
			foreach (string key in edit.Keys)
			{
				fields.TryGetValue(key, out var value);
				edit[key].Text = nz.String(value);
			}
		}

		internal async Task SaveFields()
		{
			foreach (int key in chk.Keys) fields[String.Format("Chk{0}", key)] = chk[key].IsChecked;
			foreach (int key in date.Keys)
			{
				object date = this.date[key].Date;
				// A date equal to DateTime.MinValue is stored as null, matching the empty case
				// FillFields shows as "...".
				if (DateTime.MinValue.Equals(date)) date = null;
				fields[String.Format("Date{0}", key)] = date;
			}
			foreach (int key in time.Keys)
			{
				object time = this.time[key].Time;
				// A time of exactly 00:00 equals TimeSpan.Zero and is stored as null.
				if (TimeSpan.Zero.Equals(time)) time = null;
				fields[String.Format("Time{0}", key)] = time;
			}
			foreach (int key in txt.Keys) fields[String.Format("Txt{0}", key)] = txt[key].Text;
			foreach (int key in mem.Keys) fields[String.Format("Mem{0}", key)] = mem[key].Text;
			foreach (string key in edit.Keys) fields[key] = edit[key].Text;
			
			// Neu is set on every save through this method, not only for new records.
			PflegeProzess.LastUpdate = DateTime.Now;
			PflegeProzess.Neu = true;
			await PflegeProzess.Save();
		}

		internal async Task Load(Guid prozessID)
		{
			// Finds this page's record either as the given process itself or as a child of it,
			// matched by the page's Kennung or, as FormularPage lists it, that Kennung plus ".1".
			string sql = @"
SELECT ProzessID
FROM Pflegeprozess
WHERE (Kennung=@kennung OR Kennung=(@kennung || '.1'))
AND (
  ProzessID=@prozessID
  OR ParentID=@prozessID
)
";
			// The ProzessID found by the query is passed to PflegeProzess.Load, and the returned
			// record replaces this page's current one.
			PflegeProzess = await PflegeProzess.Load(Database.Default.Value<Guid>(sql,Database.P("@prozessID",prozessID), Database.P("@kennung", Kennung)));
		}
	}
}
