/*
 * Defines three forms, each building one page in CreateSeiten through AddSeite with a number and
 * then setting that page's Content. Formular_1007 stacks seven pictures. The other two lay out
 * labels and input helpers in grids, and place each grid in a Frame with alternating theme
 * colours. The numeric keys passed to the helpers reappear in field names: the control from
 * Date(seite, 4111) matches fields["Date4111"], which Formular_1303 prefills for a new form.
 * Formular_1303 also reacts when a date is picked by asking for the time next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CareTour.Views
{
    public class Formular_1007 : FormularBase
    {
        protected override void CreateSeiten()
        {
            FormularSeite seite = AddSeite("1007");
            // Range(1, 7) yields 1 to 7, so images[0] shows sis1_7.png and images[6] shows
            // sis7_7.png.
            List<Image> images = Enumerable.Range(1, 7).ToList().ConvertAll(i => new Image
            {
                Source = $"sis{i}_7.png",
                Aspect = Aspect.AspectFill,
            });
            // Spacing 0 lets the AspectFill images touch, and the stack follows the Orientation
            // value supplied by the base class instead of a fixed direction.
            seite.Content =
                new StackLayout
                {
                    Orientation = Orientation,
                    Spacing = 0,
                    Children =
                    {
                        images[0],
                        images[1],
                        images[2],
                        images[3],
                        images[4],
                        images[5],
                        images[6]
                    }
                };
        }
    }

    public class Formular_1008 : FormularBase
    {
        protected override void CreateSeiten()
        {
            Seite_1008();
        }
        private void Seite_1008()
        {
            FormularSeite seite = AddSeite("1008");
            // Each section starts with one star column and one auto row, and the children's
            // positions address the rest of the layout.
            Grid zweiterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // The heading sits in row 0 and spans four columns. Each caption then sits in column 0
            // with its editor beside it, and the editors' row spans set where the next row begins:
            // Risiko takes rows 1 to 3, so Frueh starts at 4, Mittag at 9 and Abend at 14.
            zweiterTeil.AddChild(Lbl(seite, "Massnahmenplanung", 10), 0, 0, 1, 4);
            zweiterTeil.AddChild(Lbl(seite, "Risiken", 10), 1, 0, 1);
            zweiterTeil.AddChild(Edit(seite, "Risiko"), 1, 1, 3, 3);
            zweiterTeil.AddChild(Lbl(seite, "Morgens", 10), 4, 0, 1);
            zweiterTeil.AddChild(Edit(seite, "Frueh"), 4, 1, 5, 3);
            zweiterTeil.AddChild(Lbl(seite, "Mittag", 10), 9, 0, 1);
            zweiterTeil.AddChild(Edit(seite, "Mittag"), 9, 1, 5, 3);
            zweiterTeil.AddChild(Lbl(seite, "Abend/Nacht", 10), 14, 0, 1);
            zweiterTeil.AddChild(Edit(seite, "Abend"), 14, 1, 5, 3);

            Grid dritterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // An empty label fills row 0, so Evaluation starts in row 1 just as Risiken does in
            // the section above.
            dritterTeil.AddChild(Lbl(seite, "", 10), 0, 0);
            dritterTeil.AddChild(Lbl(seite, "Evaluation", 10), 1, 0);
            dritterTeil.AddChild(Edit(seite, "Evaluation"), 1, 1, 3, 3);

            // The two sections alternate between the Formular and FormularAlternating theme
            // colours.
            seite.Content =
                new StackLayout
                {
                    Orientation = Orientation,
                    Children =
                    {
                        new Frame { BackgroundColor = Theme.Formular, Content = zweiterTeil },
                        new Frame { BackgroundColor = Theme.FormularAlternating, Content = dritterTeil },
                    }
                };
        }
    }

    public class Formular_1303 : FormularBase
    {
        protected override void CreateSeiten()
        {
            Seite_1303();
        }
        private void Seite_1303()
        {
            FormularSeite seite = AddSeite("1303");
            // Captures the fall date and time in row 0 and whether the patient can speak about the
            // fall in row 1.
            Grid ersterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            ersterTeil.AddChild(Lbl(seite, "Sturz-Datum", 10), 0, 0);
            // Key 4111 ties this date picker to DateSelected, which follows it with the time, and
            // to NewFieldsForm, which prefills it with today's date.
            ersterTeil.AddChild(Date(seite, 4111), 0, 1);
            // Empty content views fill columns 2 and 5 so that the captions and pickers keep their
            // columns.
            ersterTeil.AddChild(new ContentView(), 0, 2);
            ersterTeil.AddChild(Lbl(seite, "Zeitpunkt", 10), 0, 3);
            // Key 1 is the time control that SelectTime(seite, 1) targets after the fall date is
            // chosen.
            ersterTeil.AddChild(Time(seite, 1), 0, 4);
            ersterTeil.AddChild(new ContentView(), 0, 5);
            ersterTeil.AddChild(Lbl(seite, "Patient kann sich selbst zum Sturz äußern", 10), 1, 0, 1, 3);
            ersterTeil.AddChild(Chk(seite, 1001, "ja"), 1, 3);
            ersterTeil.AddChild(Chk(seite, 1002, "nein"), 1, 4);

            Grid zweiterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            zweiterTeil.AddChild(Lbl(seite, "Patient aufgefunden - wo?", 10), 0, 0, 1, 2);
            zweiterTeil.AddChild(Txt(seite, 101), 0, 2, 1, 4);
            zweiterTeil.AddChild(Lbl(seite, "Patient aufgefunden von", 10), 1, 0, 1, 2);
            zweiterTeil.AddChild(Txt(seite, 102), 1, 2, 1, 4);
            // The embedded line break wraps the long caption inside its single column.
            zweiterTeil.AddChild(Chk(seite, 103, "Mit-\r\narbeiter"), 2, 2);
            zweiterTeil.AddChild(Chk(seite, 104, "Ange-\r\nhöriger"), 2, 3);
            zweiterTeil.AddChild(Chk(seite, 105, "Hausnotrufalarm"), 2, 4, 1, 2);
            zweiterTeil.AddChild(Lbl(seite, "Stellung Patient", 10), 3, 0, 1, 2);
            zweiterTeil.AddChild(Chk(seite, 106, "sitzend"), 3, 2);
            zweiterTeil.AddChild(Chk(seite, 107, "liegend"), 3, 3);
            // A checkbox without caption and free text 109 share one cell spanning two columns,
            // next to the sitting and lying choices.
            zweiterTeil.AddChild(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { Chk(seite, 108), Txt(seite, 109) }
            }, 3, 4, 1, 2);
            zweiterTeil.AddChild(Lbl(seite, "Sturzbeobachtung durch", 10), 4, 0, 1, 2);
            zweiterTeil.AddChild(Txt(seite, 110), 4, 2, 1, 4);
            // The caption spans all six columns, and memo 112 below it takes two rows at full
            // width.
            zweiterTeil.AddChild(Lbl(seite, "Beschreibung Sturzursache, Sturzverlauf (Vermutung wenn Sturzhergang unbekannt)", 10), 5, 0, 1, 6);
            zweiterTeil.AddChild(Mem(seite, 112), 6, 0, 2, 6);

            Grid dritterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            dritterTeil.AddChild(Lbl(seite, "Sturz bei pflegerischer Tätigkeit?", 10), 0, 0, 1, 3);
            dritterTeil.AddChild(Chk(seite, 114, "ja"), 0, 3);
            dritterTeil.AddChild(Chk(seite, 115, "nein"), 0, 4);
            // Keys run down each column and not in screen order: the left column holds 116 to 118
            // and the right column 121 to 123, so the rows pair 116 with 121, 117 with 122 and 118
            // with 123.
            dritterTeil.AddChild(Chk(seite, 116, "beim begleiteten Waschen"), 1, 0, 1, 3);
            dritterTeil.AddChild(Chk(seite, 121, "beim alleinigen Gehen"), 1, 3, 1, 3);
            dritterTeil.AddChild(Chk(seite, 117, "beim Umsetzen"), 2, 0, 1, 3);
            dritterTeil.AddChild(Chk(seite, 122, "beim alleinigen Aufsetzen / Hinsetzen"), 2, 3, 1, 3);
            dritterTeil.AddChild(Chk(seite, 118, "beim Gehen mit einer Pflegekraft"), 3, 0, 1, 3);
            dritterTeil.AddChild(Chk(seite, 123, "aus dem Bett heraus"), 3, 3, 1, 3);
            // Checkbox 119 with memo 120 and checkbox 124 with memo 125 sit side by side, each
            // pair spanning rows 4 and 5 and three columns.
            dritterTeil.AddChild(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { Chk(seite, 119), Mem(seite, 120) }
            }, 4, 0, 2, 3);
            dritterTeil.AddChild(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { Chk(seite, 124), Mem(seite, 125) }
            }, 4, 3, 2, 3);

            Grid vierterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section headings here pass 0 instead of 10 as the last Lbl argument and span all six
            // columns.
            vierterTeil.AddChild(Lbl(seite, "Sturzfolgen / Zustand des Patienten nach dem Ereignis", 0), 0, 0, 1, 6);
            vierterTeil.AddChild(Chk(seite, 126, "keine sichtbaren Verletzungen"), 1, 0, 1, 3); 
            // Each injury row puts a checkbox in columns 0 and 1, the body part caption in column
            // 2 and its text in columns 3 to 5.
            vierterTeil.AddChild(Chk(seite, 127, "Schmerzen"), 2, 0, 1, 2);
            vierterTeil.AddChild(Lbl(seite, "Körperteil", 10), 2, 2, 1, 1);
            vierterTeil.AddChild(Txt(seite, 128), 2, 3, 1, 3);
            // The second pain row has its own key 137, so it keeps a second body part.
            vierterTeil.AddChild(Chk(seite, 137, "Schmerzen"), 3, 0, 1, 2);
            vierterTeil.AddChild(Lbl(seite, "Körperteil", 10), 3, 2, 1, 1);
            vierterTeil.AddChild(Txt(seite, 137), 3, 3, 1, 3);
            vierterTeil.AddChild(Chk(seite, 129, "Platzwunde"), 4, 0, 1, 2);
            vierterTeil.AddChild(Lbl(seite, "Körperteil", 10), 4, 2, 1, 1);
            vierterTeil.AddChild(Txt(seite, 130), 4, 3, 1, 3);
            vierterTeil.AddChild(Chk(seite, 131, "Schürfwunde"), 5, 0, 1, 2);
            vierterTeil.AddChild(Lbl(seite, "Körperteil", 10), 5, 2, 1, 1);
            vierterTeil.AddChild(Txt(seite, 132), 5, 3, 1, 3);
            vierterTeil.AddChild(Chk(seite, 133, "Fraktur (vermutlich)"), 6, 0, 1, 2);
            vierterTeil.AddChild(Lbl(seite, "Körperteil", 10), 6, 2, 1, 1);
            vierterTeil.AddChild(Txt(seite, 134), 6, 3, 1, 3);
            // The last injury row has no body part caption, so its text 136 starts at column 2 and
            // spans four columns.
            vierterTeil.AddChild(Chk(seite, 135, "andere Verletzungen"), 7, 0, 1, 2);
            vierterTeil.AddChild(Txt(seite, 136), 7, 2, 1, 4);

            Grid fuenfterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            fuenfterTeil.AddChild(Lbl(seite, "Maßnahmen der Erstversorgung", 0), 0, 0, 1, 6);
            // Checks 139 and 142 span columns 3 to 5, and their texts 140 and 143 are also placed
            // in column 5.
            fuenfterTeil.AddChild(Chk(seite, 138, "auf sichtbare Verletzungen untersucht"), 1, 0, 1, 3);
            fuenfterTeil.AddChild(Chk(seite, 139, "RR / Pulskontrolle"), 1, 3, 1, 3);
            fuenfterTeil.AddChild(Txt(seite, 140), 1, 5);
            fuenfterTeil.AddChild(Chk(seite, 141, "Beweglichkeit der Gelenke überprüft"), 2, 0, 1, 3);
            fuenfterTeil.AddChild(Chk(seite, 142, "BZ-Kontrolle"), 2, 3, 1, 3);
            fuenfterTeil.AddChild(Txt(seite, 143), 2, 5);
            fuenfterTeil.AddChild(Chk(seite, 144, "Arzt benachrichtigt"), 3, 0, 1, 2);
            fuenfterTeil.AddChild(Txt(seite, 145), 3, 2, 1, 4);
            fuenfterTeil.AddChild(Chk(seite, 146, "Einweisung ins Krankenhaus durch"), 4, 0, 1, 3);
            fuenfterTeil.AddChild(Txt(seite, 147), 4, 3, 1, 3);
            fuenfterTeil.AddChild(Chk(seite, 148, "Einweisung in / Verlegung nach"), 5, 0, 1, 3);
            fuenfterTeil.AddChild(Txt(seite, 149), 5, 3, 1, 3);
            fuenfterTeil.AddChild(Chk(seite, 150, "Angehörige benachrichtigt"), 6, 0, 1, 2);
            fuenfterTeil.AddChild(Txt(seite, 151), 6, 2, 1, 4);
            fuenfterTeil.AddChild(Chk(seite, 152, "Betreuuer benachrichtigt"), 7, 0, 1, 2);
            fuenfterTeil.AddChild(Txt(seite, 153), 7, 2, 1, 4);

            Grid sechsterTeil = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            sechsterTeil.AddChild(Lbl(seite, "Einzuleitende Maßnahmen", 0), 0, 0, 1, 6);
            sechsterTeil.AddChild(Chk(seite, 155, "Sturzgefährung neu einschätzen"), 1, 0, 1, 3);
            sechsterTeil.AddChild(Chk(seite, 156, "Mobilitätshilfen beschaffen"), 1, 3, 1, 3);
            sechsterTeil.AddChild(Mem(seite, 157), 2, 0, 2, 6);
            // Texts 158 and 4112 and date 280 are the fields that NewFieldsForm fills with the
            // current employee's name, today's date and the short code.
            sechsterTeil.AddChild(Txt(seite, 158, false), 4, 0, 1, 3);
            sechsterTeil.AddChild(Date(seite, 280, false), 4, 3, 1, 2);
            sechsterTeil.AddChild(Txt(seite, 4112, false), 4, 5);

            // Six sections are stacked top to bottom in a fixed vertical order, with the two theme
            // colours alternating from the first frame onward.
            seite.Content =
                new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Children =
                    {
                        new Frame { BackgroundColor = Theme.Formular, Content = ersterTeil },
                        new Frame { BackgroundColor = Theme.FormularAlternating, Content = zweiterTeil },
                        new Frame { BackgroundColor = Theme.Formular, Content = dritterTeil },
                        new Frame { BackgroundColor = Theme.FormularAlternating, Content = vierterTeil },
                        new Frame { BackgroundColor = Theme.Formular, Content = fuenfterTeil },
                        new Frame { BackgroundColor = Theme.FormularAlternating, Content = sechsterTeil },
                    }
                };
        }
        /// <summary>
        /// Only the fall date 4111 triggers the time prompt; picking date 280 or any other date
        /// does nothing here.
        /// </summary>
        protected override void DateSelected(FormularSeite seite, int key)
        {
            if(key == 4111)
            {
                SelectTime(seite, 1);
            }
        }
        /// <summary>
        /// Fills defaults for a new form on the first page, the only one this form adds.
        /// </summary>
        protected override async Task NewFieldsForm()
        {
            var prozess = seiten[0].PflegeProzess;
            // The fall date is set to today even when the employee lookup below fails.
            prozess.fields["Date4111"] = DateTime.Today;
            // When no employee is returned, the name, date 280 and short code stay unset.
            var mitarbeiter = await Core.GetMitarbeiterItem(Core.CurrentMitarbeiterID);
            if (mitarbeiter != null)
            {
                // The name is the two name parts joined by one space, so Name1 "A" and Name2 "B"
                // give "A B".
                prozess.fields["Txt158"] = $"{mitarbeiter["Name1"]} {mitarbeiter["Name2"]}";
                prozess.fields["Date280"] = DateTime.Today;
                // Interpolation turns a null short code into an empty string.
                prozess.fields["Txt4112"] = $"{mitarbeiter["Kuerzel"]}";
            }
        }
    }
}
