/*
 * Builds scrollable data-entry forms from one or more FormularSeite pages under a shared header,
 * plus a view cell base whose context actions and alerts reach the hosting page. A derived form
 * fills seiten in CreateSeiten, using AddSeite and builder methods that create each control,
 * register it with its page and mark the hosting FormularPage dirty on user edits. FillFields
 * loads existing records, NewFields creates fresh ones and SaveFields writes everything back, each
 * with a virtual hook for form-specific work. The quiet flag keeps programmatic filling from
 * counting as an edit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CareTour.Pages;
using Plugin.InputKit;
using CheckBox = Plugin.InputKit.Shared.Controls.CheckBox;
using ZXing.Client.Result;
using Xamarin.Forms.Internals;
using Xamarin.Forms;

namespace CareTour.Views
{
	public class ContextViewCell : ViewCell
	{
		/// <summary>
		/// Every added item routes its clicks to OnContextActionClicked, which derived cells
		/// override.
		/// </summary>
		protected void AddContextAction(MenuItem item)
		{
			item.Clicked += OnContextActionClicked;
			ContextActions.Add(item);
		}

		protected virtual void OnContextActionClicked(object sender, EventArgs args)
		{
		}

		public async Task DisplayAlert(string title, string message, string cancel)
		{
			// Walks up the parent chain to the first Page and shows the alert there; with no Page
			// ancestor nothing is shown.
			for (var parent = Parent; parent != null; parent = parent.Parent)
			{
				var page = parent as Page;

				if (page != null)
				{
					// Page found, nothing more to do
					await page.DisplayAlert(title, message, cancel);
					return;
				}

			}
		}
	}

	public abstract class FormularBase : ContentView
	{
		protected StackOrientation Orientation { get; private set; }
		/// <summary>
		/// While true, control change handlers skip SetDirty; set only during FillFields and
		/// NewFields and reset in finally even when they throw.
		/// </summary>
		protected bool quiet;

		protected readonly List<FormularSeite> seiten = new List<FormularSeite>();
		ScrollView scrollView;
		Label caption;

		protected abstract void CreateSeiten();

		public FormularBase()
		{
			// Orientation must be set before CreateContent, which lays out both stacks with it.
			// CreateContent calls the abstract CreateSeiten from this constructor, so a derived
			// form's CreateSeiten runs before that form's own constructor body.
			Orientation = StackOrientation.Vertical;
			CreateContent();
		}

		protected void CreateContent()
		{
			var scrollOrientation = ScrollOrientation.Vertical;

			// Built first because it creates caption, which FillFields later writes.
			View kopf = CreateKopfContent();
			CreateSeiten();

			StackLayout content = new StackLayout() { Orientation = Orientation };
			foreach (var seite in seiten)
			{
				content.Children.Add(seite.Content);
			}

			this.scrollView = new ScrollView()
			{
				Content = content,
				Orientation = scrollOrientation,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			StackLayout outerStack = new StackLayout() { Orientation = Orientation };
			outerStack.HorizontalOptions = LayoutOptions.FillAndExpand;
			outerStack.VerticalOptions = LayoutOptions.FillAndExpand;
			outerStack.Children.Add(kopf);
			outerStack.Children.Add(scrollView);
			Content = outerStack;
		}

		public async Task ScrollToTop()
		{
			if (scrollView != null)
				await scrollView.ScrollToAsync(0, 0, false);
		}

		protected View CreateKopfContent()
		{
			Image splash = new Image()
			{
				HeightRequest = 100,
				Source = "splash_logo.png",
			};

			caption = new Label()
			{
				FontSize = Theme.LabelFontSizeLarge
			};

			StackLayout header = new StackLayout()
			{
				Children = { splash, caption }
			};

			Frame kopf = new Frame()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				OutlineColor = Color.Black,
				Content = header
			};
			return kopf;
		}

		public async Task FillFields(Arguments args)
		{
			try
			{
				quiet = true;
				foreach (var seite in this.seiten)
					await seite.Load(args.ProzessID);

				// The caption comes from the first page's record, so a form needs at least one
				// page.
				var pflegeProzess = seiten[0].PflegeProzess;
				caption.Text = pflegeProzess.Kennung + " " + Formulare.GetTitel(pflegeProzess.Kennung) + " " + Common.TXT_DATE(pflegeProzess.Datum);
				// Controls are filled only after every page has loaded its record, then the form
				// hook runs.
				FillFieldsProzess();
				await FillFieldsForm();
			}
			finally
			{
				quiet = false;
			}
		}

		private void FillFieldsProzess()
		{
			foreach (var seite in seiten)
			{
				seite.FillFields();
			}
		}

		public async Task NewFields(Arguments args)
		{
			try
			{
				quiet = true;
				var prozessID = Guid.NewGuid();
				// Every page gets the first page's GUID as ParentID, so the first record is its
				// own parent. With three pages the ProzessID/ParentID pairs are A/A, B/A, C/A,
				// which Load's query matches by ProzessID or ParentID.
				var parentID = prozessID;
				foreach (var seite in seiten)
				{
					seite.PflegeProzess = new PflegeProzess()
					{
						ProzessID = prozessID,
						ParentID = parentID,
						Kennung = args.Kennung,
						AccountID = args.AccountID,
						Datum = DateTime.Today,
						MitarbeiterID = Core.CurrentMitarbeiterID,
						fields = new Dictionary<string, object>()
					};
					prozessID = Guid.NewGuid();
				}
				// The form hook runs before the controls are filled, so values it puts into the
				// new records' fields show up in the controls.
				await NewFieldsForm();
				FillFieldsProzess();
				await FillFieldsForm();
			}
			finally
			{
				quiet = false;
			}
		}

		public async Task SaveFields()
		{
			// The form hook runs before any page copies its controls and saves its record.
			await SaveFieldsForm();
			foreach (var seite in seiten) await seite.SaveFields();
		}

		protected FormularSeite AddSeite(string kennung)
		{
			FormularSeite seite = new FormularSeite(kennung);
			seiten.Add(seite);
			return seite;
		}

		#region event handler

		protected void SelectDate(FormularSeite seite, int key)
		{
			DatePicker date = seite.date[key];
			// Unfocusing first lets Focus take effect again when the picker already has focus.
			date.Unfocus();
			date.Focus();
		}
		protected void SelectTime(FormularSeite seite, int key)
		{
			TimePicker time = seite.time[key];
			time.Unfocus();
			time.Focus();
		}

		void SetDirty(bool dirty)
		{
			// GetParent finds the enclosing FormularPage, so a control must sit inside one when a
			// user edit arrives.
			var page = this.GetParent<FormularPage>();
			page.SetDirty(dirty);
		}

		/// <summary>
		/// Empty default hooks that derived forms override to add their own load, new and save
		/// steps.
		/// </summary>
		protected virtual async Task FillFieldsForm()
		{
			await Task.Delay(0);
		}
		protected virtual async Task NewFieldsForm()
		{
			await Task.Delay(0);
		}
		protected virtual async Task SaveFieldsForm()
		{
			await Task.Delay(0);
		}
		protected virtual void DateSelected(FormularSeite seite, int key)
		{
		}
		protected virtual void TimeSelected(FormularSeite seite, int key)
		{
		}

		#endregion

		#region layout

		protected CheckBox Chk(FormularSeite seite, int key, string text = null, bool isEnabled = true)
		{
			CheckBox chk = new CheckBox()
			{
				IsEnabled = isEnabled,
				Type = CheckBox.CheckType.Cross,
				Text = text,
				VerticalOptions = LayoutOptions.Start
			};
			// Each builder follows the same pattern: ignore changes while quiet, otherwise mark
			// the page dirty, and register the control under its key, replacing any earlier
			// control with that key.
			chk.CheckChanged += (s, e) =>
			{
				if (quiet) return;
				SetDirty(true);
			};
			seite.chk[key] = chk;
			return chk;
		}

		protected View Lbl(FormularSeite seite, string text, int topPadding = 10)
		{
			Label lbl = new Label()
			{
				FontSize = Theme.LabelFontSize,
				Text = text
			};
			// A nonzero topPadding wraps the label in a ContentView so the space sits above it;
			// with 0 the bare label is returned.
			if (topPadding != 0)
			{
				ContentView ret = new ContentView()
				{
					Content = lbl,
					Padding = new Thickness(0, topPadding, 0, 0)
				};
				return ret;
			}
			return lbl;
		}

		protected Entry Txt(FormularSeite seite, int key, bool isEnabled = true)
		{
			var txt = new Entry() { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = isEnabled };
			txt.TextChanged += (object sender, TextChangedEventArgs e) =>
			{
				if (quiet) return;
				SetDirty(true);
			};
			seite.txt[key] = txt;
			return txt;
		}

		protected Editor Mem(FormularSeite seite, int key, bool isEnabled = true)
		{
			var mem = new Editor() { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = isEnabled };
			mem.TextChanged += (object sender, TextChangedEventArgs e) => 
			{
				if (quiet) return;
				SetDirty(true); 
			};
			seite.mem[key] = mem;
			return mem;
		}

		protected Editor Edit(FormularSeite seite, string key, bool isEnabled = true)
		{
			var edit = new Editor() { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = isEnabled };
			edit.TextChanged += (object sender, TextChangedEventArgs e) =>
			{
				if (quiet) return;
				SetDirty(true);
			};
			seite.edit[key] = edit;
			return edit;
		}

		protected DatePicker Date(FormularSeite seite, int key, bool isEnabled = true)
		{
			// MinValue stands for no date, so the picker must not raise it to its default minimum.
			var date = new DatePicker() { HorizontalOptions = LayoutOptions.Fill, IsEnabled = isEnabled, MinimumDate = DateTime.MinValue };
			date.DateSelected += (s, e) => 
			{
				if (quiet) return;
				// Replaces the "..." placeholder format that FillFields sets for an empty date.
				date.Format = "dd.MM.yyyy";
				DateSelected(seite,key);
				SetDirty(true);
			};
			seite.date[key] = date;
			return date;
		}

		protected TimePicker Time(FormularSeite seite, int key, bool isEnabled = true)
		{
			var time = new TimePicker() { HorizontalOptions = LayoutOptions.Fill, IsEnabled = isEnabled };
			// Reacts only when the Time property changes, and then replaces the placeholder format
			// with HH:mm.
			time.PropertyChanged += (s, e) =>
			{
				if (quiet) return;
				if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
				{
					time.Format = "HH:mm";
					TimeSelected(seite, key);
					SetDirty(true);
				}
			};
			seite.time[key] = time;
			return time;
		}

		#endregion

	}
}
