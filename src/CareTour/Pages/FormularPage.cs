/*
 * Shows every saved form of one kind (args.Kennung) for one account as pages of a carousel, newest
 * first, with a blank new form when none exists. FillFields rebuilds the pages on each appearance,
 * and NewFields puts a fresh form in front. SetDirty switches the page between browsing, where
 * swiping is allowed and the back button reads BACK, and editing, where swiping is blocked, Save
 * is shown and back reads CANCEL. SaveFields acts only in the editing state and saves just the
 * form currently shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CarouselView.FormsPlugin.Abstractions;
using CareTour.Data;
using CareTour.Views;
using Xamarin.Forms;

namespace CareTour.Pages
{
  public class FormularPage : ResizablePage
  {
    private ActivityIndicator indicator;
    private CarouselViewControl carousel;
    private Button okButton;
    private Button actionButton;
    private Button backButton;

    /// <summary>
    /// Replaced by the constructor's argument.
    /// </summary>
    private Arguments args = new Arguments();
    private ObservableCollection<View> pages = new ObservableCollection<View>();

    public FormularPage(Arguments args)
    {
      this.args = args;

      carousel = new CarouselViewControl { VerticalOptions = LayoutOptions.FillAndExpand };
      carousel.ItemsSource = pages;
      carousel.PositionSelected += Carousel_PositionSelected;
      carousel.SizeChanged += Carousel_SizeChanged;

      okButton = new Button { Text = Common.SAVE, IsVisible = false };
      okButton.Clicked += OkButton_ClickedAsync;

      actionButton = new Button { Text = Common.NEW };
      actionButton.Clicked += ActionButton_ClickedAsync;

      backButton = new Button { Text = Common.BACK, IsVisible = !Common.NAVIGATION_BACK };
      backButton.Clicked += BackButton_Clicked;

      var buttonGrid = new Grid { VerticalOptions = LayoutOptions.End };
      buttonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      buttonGrid.Children.Add(okButton, 0, 0);
      buttonGrid.Children.Add(actionButton, 1, 0);
      buttonGrid.Children.Add(backButton, 2, 0);

      var vStack = new StackLayout
      {
        Orientation = StackOrientation.Vertical,
        VerticalOptions = LayoutOptions.FillAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Children = { carousel, buttonGrid }
      };

      indicator = new ActivityIndicator();

      AbsoluteLayout userControlLayout = new AbsoluteLayout();
      userControlLayout.Children.Add(indicator);
      userControlLayout.Children.Add(vStack);

      AbsoluteLayout.SetLayoutFlags(vStack, AbsoluteLayoutFlags.All);
      AbsoluteLayout.SetLayoutBounds(vStack, new Rectangle(0, 0, 1, 1));

      AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.PositionProportional);
      AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

      this.Content = userControlLayout;

      this.Appearing += FormularPage_Appearing;
      this.SizeChanged += (s, e) =>
      {
        if (inResize) return;
        var txt = backButton.Text;
        backButton.Text = null;
        backButton.Text = txt;
      };

    }

    /// <summary>
    /// Scrolls the newly selected form to its top; any exception here is ignored.
    /// </summary>
    private async void Carousel_PositionSelected(object sender, PositionSelectedEventArgs e)
    {
      try
      {
        if (pages.Count < (e.NewValue - 1)) return;
        if (pages[e.NewValue] is FormularBase formular)
        {
          await formular.ScrollToTop();
        }
      }
      catch (Exception)
      {
      }
    }
    /// <summary>
    /// Gives every page, not only the visible one, the carousel's bounds.
    /// </summary>
    private void Carousel_SizeChanged(object sender, EventArgs e)
    {
      foreach (var page in pages)
      {
        page.Layout(carousel.Bounds);
      }

    }

    protected override bool OnBackButtonPressed()
    {
      BackButton_Clicked(null, null);
      return true;
    }

    private async void FormularPage_Appearing(object sender, EventArgs e)
    {
      await FillFields();
    }

    /// <summary>
    /// Pressing the back button itself, shown as CANCEL while dirty, closes without saving. The OK
    /// button and the hardware back key pass a null sender and save first.
    /// </summary>
    private async void BackButton_Clicked(object sender, EventArgs e)
    {
      if (sender != backButton)
      {
        await SaveFields();
      }
			await Close();
    }
    private void OkButton_ClickedAsync(object sender, EventArgs e)
    {
      BackButton_Clicked(null, null);
    }

    /// <summary>
    /// Saves pending edits on the current form before a new blank form is put in front.
    /// </summary>
    private async void ActionButton_ClickedAsync(object sender, EventArgs e)
    {
      await SaveFields();
      await NewFields();
    }

    /// <summary>
    /// The new form gets only the account and Kennung, no ProzessID, and is inserted at position 0,
    /// which the carousel then selects.
    /// </summary>
    private async Task NewFields()
    {
      try
      {
        var formular = Formulare.GetFormular(args.Kennung);
        if (formular == null) return;
        await formular.NewFields(new Arguments { AccountID = args.AccountID, Kennung = args.Kennung });
        pages.Insert(0,formular);
        carousel.Position = 0;
      }
      catch (Exception ex)
      {
        await DisplayAlert("Fehler", ex.Message, Common.OK);
      }
    }

    /// <summary>
    /// okButton is visible only while dirty, so without edits nothing is saved.
    /// </summary>
    private async Task SaveFields()
    {
      if (!okButton.IsVisible) return;
      try
      {
        if (pages[carousel.Position] is FormularBase formular)
        {
          await formular.SaveFields();
        }
        SetDirty(false);
      }
      catch (Exception ex)
      {
        await DisplayAlert("Fehler", ex.Message, Common.OK);
      }
    }

    private async Task FillFields()
    {
      try
      {
        indicator.IsVisible = true;
        indicator.IsRunning = true;

        var titel = Formulare.GetTitel(args.Kennung);

        string kunde = null;
        var accountItem = await Core.GetPatientItem(args.AccountID);
        if (accountItem != null)
        {
          kunde = $"{accountItem["Name1"]}, {accountItem["Name2"]}";
        }

        this.Title = args.Kennung + " " + titel + " " + kunde;

        // Matches single-page forms by their Kennung and multi-page forms by the Kennung with ".1"
        // appended, for example A12 and A12.1.
        string cmd = @"
SELECT ProzessID, Datum, Kennung, ParentID
FROM Pflegeprozess
WHERE AccountID=@accountID
AND (
  Kennung=@kennung /* einseitig */
  OR Kennung=(@kennung || '.1' /* 1. Seite */)
)
ORDER BY Datum DESC
";
        var items = await Database.Default.List(cmd,
          Database.P("@accountID", args.AccountID),
          Database.P("@kennung", args.Kennung)
          );
        // Filled anew on every appearance.
        pages.Clear();
        if ((items == null) || (items.Count < 1))
        {
          await NewFields();
        }
        else
        {
          // Builds a separate form view for each record and loads it by its ProzessID; a Kennung
          // without a form type adds no pages.
          foreach (var item in items)
          {
            var formular = Formulare.GetFormular(args.Kennung);
            if (formular == null) continue;
            var prozessID = nz.Guid(item, "ProzessID");
            await formular.FillFields(new Arguments { ProzessID = prozessID, Kennung = args.Kennung });
            pages.Add(formular);
          }
        }
        SetDirty(false);
      }
      catch (Exception ex)
      {
        await DisplayAlert("Fehler", ex.Message, Common.OK);
      }
      finally
      {
        indicator.IsRunning = false;
        indicator.IsVisible = false;
      }
    }

    /// <summary>
    /// Dirty blocks swiping, so an edited form cannot be left by swiping and is left only through
    /// Save, Cancel or the new-form action.
    /// </summary>
    public void SetDirty(bool dirty)
    {
      carousel.IsSwipeEnabled = !dirty;
      carousel.ShowIndicators = true;
      okButton.IsVisible = dirty;
      actionButton.IsVisible = true;
      backButton.Text = dirty ? Common.CANCEL : Common.BACK;
      backButton.IsVisible = dirty || !Common.NAVIGATION_BACK;
    }
  }
}
