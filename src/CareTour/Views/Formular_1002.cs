/*
 * Builds the five pages of form 1002, which together hold numbered sections 1 to 13. CreateSeiten
 * runs the five page builders in a fixed order. Each builder gets its page from AddSeite and
 * passes that same page object to every Lbl, Chk, Txt and Mem call while it fills one Grid per
 * section. Only after all its grids are filled does a builder set the page's Content to a
 * StackLayout of Frames that wrap those grids. Check-box numbers follow the section (101 to 108
 * under section 1, 1301 to 1306 under section 13), while the numbers given to Txt and Mem recur
 * from page to page, each time with that page's own seite.
 */
using Xamarin.Forms;

namespace CareTour.Views
{
    /// <summary>
    /// Only the page-building hook is overridden here; everything used to create controls and pages
    /// comes from FormularBase or the types it exposes.
    /// </summary>
    public class Formular_1002: FormularBase
    {
        #region Seiten erzeugen

        /// <summary>
        /// Runs the page builders one after another, so the AddSeite calls happen in the order
        /// 1002.1, 1002.2, 1002.3, 1002.4, 1002.5.
        /// </summary>
        protected override void CreateSeiten()
        {
            // To add a page, write another builder and call it here. Reordering these calls
            // changes the order in which AddSeite is called.
            _1();_2();_3();_4();_5();
        }

        /// <summary>
        /// Page 1002.1 holds sections 1 and 2, each in its own grid. Each grid is wrapped in its
        /// own Frame.
        /// </summary>
        void _1()
        {
            // The page must exist before any control is made, because every Lbl, Chk, Txt and Mem
            // call below receives it as its first argument.
            FormularSeite seite = AddSeite("1002.1");

            // Only one star-width column and one auto-height row are declared. Xamarin.Forms Grid
            // adds further rows and columns to fit children placed beyond them, so the layout
            // below decides the real size.
            Grid gridVK = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Across every AddChild call, the first two numbers step like row and column and the
            // last two like row span and column span. Here the heading sits at row 0 and spans
            // four columns, matching the widest rows below (column 0, column 1, then a text
            // control at column 2 spanning two).
            gridVK.AddChild(Lbl(seite, "1 Kommunizieren", 10), 0, 0, 1, 4);
            gridVK.AddChild(Lbl(seite, "Sehvermögen", 10), 1, 0, 1, 1);
            gridVK.AddChild(Chk(seite, 101, "eingeschränkt"), 1, 1, 1, 1);
            // Each row in this block follows the same pattern: a text at column 0, a check box at
            // column 1, and a Txt control across columns 2 and 3. Their numbers run 1001, 1011,
            // 1021 and so on, while the check boxes run 101, 102 and onward.
            gridVK.AddChild(Txt(seite,1001), 1, 2, 1, 2);
            gridVK.AddChild(Lbl(seite, "Hörvermögen", 10), 2, 0, 1, 1);
            gridVK.AddChild(Chk(seite, 102, "eingeschränkt"), 2, 1, 1, 1);
            gridVK.AddChild(Txt(seite, 1011), 2, 2, 1, 2);
            gridVK.AddChild(Lbl(seite,"Sprechvermögen", 10), 3,0,1,1);
            gridVK.AddChild(Chk(seite,103,"eingeschränkt"), 3,1,1,1);
            gridVK.AddChild(Txt(seite,1021), 3,2,1,2);
            gridVK.AddChild(Lbl(seite, "Erinnerungsverm.", 10), 4, 0, 1, 1);
            gridVK.AddChild(Chk(seite, 104, "eingeschränkt"), 4, 1, 1, 1);
            gridVK.AddChild(Txt(seite, 1031), 4, 2, 1, 2);
            gridVK.AddChild(Lbl(seite, "Orientierungsverm.", 10), 5, 0, 1, 1);
            gridVK.AddChild(Chk(seite, 105, "eingeschränkt"), 5, 1, 1, 1);
            gridVK.AddChild(Txt(seite, 1041), 5, 2, 1, 2);
            // This caption carries an explicit line break in its string and is passed 0 instead of
            // 10 as the last argument.
            gridVK.AddChild(Lbl(seite, "Tast- u. Berüh-\r\nrungsempfinden", 0), 6, 0, 1, 1);
            gridVK.AddChild(Chk(seite, 106, "eingeschränkt"), 6, 1, 1, 1);
            gridVK.AddChild(Txt(seite, 1), 6, 2, 1, 2);
            // Row 7 puts two check boxes in columns 0 and 1 and keeps the Txt in columns 2 to 3,
            // so this row still fills four columns.
            gridVK.AddChild(Chk(seite, 107, "Neglect\r\n"), 7,0,1,1);
            gridVK.AddChild(Chk(seite, 108, "Wissensdefizit"), 7, 1, 1, 1);
            gridVK.AddChild(Txt(seite, 2), 7, 2, 1, 2);
            // This label spans three rows, and the Mem beside it spans three rows and three
            // columns. The next block therefore starts at row 8 + 3 = 11, not 9, and the two never
            // overlap.
            gridVK.AddChild(Lbl(seite, "Fähigkeiten / Ressourcen / Probleme", 10), 8, 0, 3, 1);
            gridVK.AddChild(Mem(seite, 1071), 8, 1, 3, 3);
            gridVK.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 11, 0, 3, 1);
            gridVK.AddChild(Mem(seite, 1081), 11, 1, 3, 3);

            // The grid for section 2 uses the same layout scheme. Its check-box numbers are 201 to
            // 211, and its Txt and Mem numbers start at 2001.
            Grid gridSB = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            gridSB.AddChild(Lbl(seite, "2 Sich bewegen", 10), 0, 0, 1, 4);
            gridSB.AddChild(Lbl(seite, "Beweglichkeit", 10), 1, 0, 1, 1);
            gridSB.AddChild(Chk(seite, 201, "eingeschränkt"), 1, 1, 1, 1);
            gridSB.AddChild(Txt(seite, 2001),1,2,1,2);
            gridSB.AddChild(Lbl(seite, "Gehfähigkeit", 10), 2, 0, 1, 1);
            gridSB.AddChild(Chk(seite, 202, "eingeschränkt"), 2, 1, 1, 1);
            gridSB.AddChild(Txt(seite, 2011), 2, 2, 1, 2);
            gridSB.AddChild(Lbl(seite, "Stehen/Aufstehen", 10), 3, 0, 1, 1);
            gridSB.AddChild(Chk(seite, 203, "eingeschränkt"), 3, 1, 1, 1);
            gridSB.AddChild(Txt(seite, 2021), 3, 2, 1, 2);
            gridSB.AddChild(Lbl(seite, "Positionswechsel/\r\nTransfer", 0), 4, 0, 1, 1);
            gridSB.AddChild(Chk(seite, 204, "eingeschränkt"), 4, 1, 1, 1);
            gridSB.AddChild(Txt(seite, 2031), 4, 2, 1, 2);
            gridSB.AddChild(Lbl(seite, "Lageveränderung \r\nim Bett", 10), 5, 0, 1, 1);
            gridSB.AddChild(Chk(seite, 205, "eingeschränkt"), 5, 1, 1, 1);
            gridSB.AddChild(Txt(seite, 2041), 5, 2, 1, 2);
            // Row 6 holds three check boxes and no caption. The third one spans columns 2 and 3 to
            // keep the four-column width.
            gridSB.AddChild(Chk(seite, 206, "Kontrakturgefahr"),6,0,1,1);
            gridSB.AddChild(Chk(seite, 207, "Thrombosegefahr"), 6, 1, 1, 1);
            gridSB.AddChild(Chk(seite, 208, "Gefahr der Immobilität"), 6, 2, 1, 2);
            gridSB.AddChild(Chk(seite, 209, "Dekubitus- gefährdung"),7,0,1,1);
            gridSB.AddChild(Txt(seite, 2061), 7, 1, 1, 3);
            gridSB.AddChild(Chk(seite, 210, "immobil"),8,0,1,1);
            gridSB.AddChild(Chk(seite, 211, "teilweise immobil"),8,1,1,1);
            gridSB.AddChild(Txt(seite, 2071),8,2,1,2);
            gridSB.AddChild(Lbl(seite, "Fähigkeiten / Ressourcen / Probleme", 10), 9, 0, 3, 1);
            gridSB.AddChild(Mem(seite, 2091), 9, 1, 3, 3);
            gridSB.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 12, 0, 3, 1);
            gridSB.AddChild(Mem(seite, 2101), 12, 1, 3, 3);

            // Both frames go into one StackLayout whose Orientation is taken from this class's
            // inherited Orientation value. The two grids therefore follow that direction rather
            // than a fixed one. Their backgrounds alternate between Theme.Formular and
            // Theme.FormularAlternating.
            seite.Content = new StackLayout
            {
                Orientation = Orientation,
                Children =
                {
                    new Frame {Content = gridVK,BackgroundColor = Theme.Formular },
                    new Frame {Content = gridSB,BackgroundColor = Theme.FormularAlternating }
                }
            };
        }

        /// <summary>
        /// Page 1002.2 holds sections 3 and 4.
        /// </summary>
        void _2()
        {
            FormularSeite seite = AddSeite("1002.2");

            Grid grid1 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 3's heading spans five columns. Each row below puts a check box across
            // columns 0 and 1 and a Txt across columns 2, 3 and 4, so 2 + 3 = 5 columns in total.
            grid1.AddChild(Lbl(seite, "3 Vitale Funktionen", 10), 0, 0, 1, 5);
            grid1.AddChild(Chk(seite, 301, "Atemnot"),1,0,1,2);
            // The Txt numbers in section 3 are small values (8, 7, 5, 4, 6, 2, 3, 1, 10) and do
            // not follow the row order. Only the numbers tie a control to its value; the row it is
            // placed in does not.
            grid1.AddChild(Txt(seite, 8), 1, 2, 1, 3);
            grid1.AddChild(Chk(seite, 302, "Pneumoniegefahr"), 2, 0, 1, 2);
            grid1.AddChild(Txt(seite, 7), 2, 2, 1, 3);
            grid1.AddChild(Chk(seite, 303, "Eingeschränkte Selbst- reinigungsfunktion der Lunge"), 3, 0, 1, 2);
            grid1.AddChild(Txt(seite, 5), 3, 2, 1, 3);
            grid1.AddChild(Chk(seite, 304, "Fieber"), 4, 0, 1, 2);
            grid1.AddChild(Txt(seite, 4), 4, 2, 1, 3);
            grid1.AddChild(Chk(seite, 305, "Gestörte Wärmeregulation"), 5, 0, 1, 2);
            grid1.AddChild(Txt(seite, 6), 5, 2, 1, 3);
            grid1.AddChild(Chk(seite, 306, "Durchblutungstörung arteriell"), 6, 0, 1, 2);
            grid1.AddChild(Txt(seite, 2), 6, 2, 1, 3);
            grid1.AddChild(Chk(seite, 307, "Durchblutungstörung venös"), 7, 0, 1, 2);
            grid1.AddChild(Txt(seite, 3), 7, 2, 1, 3);
            grid1.AddChild(Chk(seite, 308, "Eingeschränkte Herzleistung"), 8, 0, 1, 2);
            grid1.AddChild(Txt(seite, 1), 8, 2, 1, 3);
            grid1.AddChild(Chk(seite, 309, "Flüssigkeitsansammlung im Gewebe"), 9, 0, 1, 2);
            grid1.AddChild(Txt(seite, 10), 9, 2, 1, 3);
            // The Mem controls here span four columns starting at column 1. That covers columns 1
            // to 4 and matches the five-column heading.
            grid1.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 10, 0, 3, 1);
            grid1.AddChild(Mem(seite, 3041), 10, 1, 3, 4);
            grid1.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 13, 0, 3, 1);
            grid1.AddChild(Mem(seite, 3061), 13, 1, 3, 4);

            // Section 4 goes back to the four-column layout. It reuses Txt numbers 1001 to 1041
            // that page 1002.1 also uses, each time with this page's seite.
            Grid grid2 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            grid2.AddChild(Lbl(seite, "4 Sich pflegen", 10), 0, 0, 1, 4);
            grid2.AddChild(Lbl(seite, "Duschen / Baden", 10), 1, 0, 1, 1);
            grid2.AddChild(Chk(seite, 401, "eingeschränkt"), 1, 1, 1, 1);
            grid2.AddChild(Txt(seite, 1001), 1, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Waschen OK", 10), 2, 0, 1, 1);
            grid2.AddChild(Chk(seite, 402, "eingeschränkt"), 2, 1, 1, 1);
            grid2.AddChild(Txt(seite, 1011), 2, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Waschen UK", 10), 3, 0, 1, 1);
            grid2.AddChild(Chk(seite, 403, "eingeschränkt"), 3, 1, 1, 1);
            grid2.AddChild(Txt(seite, 1021), 3, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Zahn-/Mund-/Prothesenpflege", 10), 4, 0, 1, 1);
            grid2.AddChild(Chk(seite, 404, "eingeschränkt"), 4, 1, 1, 1);
            grid2.AddChild(Txt(seite,1031), 4, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Haarpflege / Rasur", 10), 5, 0, 1, 1);
            grid2.AddChild(Chk(seite, 405, "eingeschränkt"), 5, 1, 1, 1);
            grid2.AddChild(Txt(seite, 1041), 5, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Nagelpflege", 10), 6, 0, 1, 1);
            grid2.AddChild(Chk(seite, 406, "eingeschränkt"), 6, 1, 1, 1);
            grid2.AddChild(Txt(seite, 1051), 6, 2, 1, 2);
            // This row has four single-column cells: a caption, two check boxes (407 and 408) and
            // a Txt in column 3 only, instead of the usual two-column Txt.
            grid2.AddChild(Lbl(seite, "Zahnprothese", 10), 7, 0, 1, 1);
            grid2.AddChild(Chk(seite, 407, "vollständig"), 7, 1, 1, 1);
            grid2.AddChild(Chk(seite, 408, "teilweise"), 7, 2, 1, 1);
            grid2.AddChild(Txt(seite, 1061), 7, 3, 1, 1);

            // From here the rows switch to lists of check boxes with no caption: three
            // skin-related boxes in columns 0 to 2 and a one-column Txt in column 3.
            grid2.AddChild(Chk(seite, 409, "Haut intakt"), 8, 0, 1, 1);
            grid2.AddChild(Chk(seite, 410, "Haut trocken"), 8, 1, 1, 1);
            grid2.AddChild(Chk(seite, 411, "Haut feucht"), 8, 2, 1, 1);
            grid2.AddChild(Txt(seite, 1071), 8, 3, 1, 1);
            grid2.AddChild(Chk(seite, 412, "Hautdefekte"),9,0,1,1);
            grid2.AddChild(Chk(seite, 413, "Intertrigogefahr"), 9, 1, 1, 1);
            grid2.AddChild(Txt(seite, 1081), 9, 2, 1, 2);
            grid2.AddChild(Chk(seite, 414, "Hautveränderungen"),10,0,1,1);
            grid2.AddChild(Txt(seite, 1091), 10, 1, 1, 3);
            grid2.AddChild(Chk(seite, 415, "veränderte Mundschleimhaut"),11,0,1,1);
            // This Txt spans only columns 1 and 2, so column 3 stays empty in this row. Its
            // number, 9, is a small value that stands apart from the 10xx numbers used elsewhere
            // in this section.
            grid2.AddChild(Txt(seite, 9), 11, 1, 1, 2);
            grid2.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 12, 0, 3, 1);
            grid2.AddChild(Mem(seite, 1121), 12, 1, 3, 3);
            grid2.AddChild(Lbl(seite, "bevorzugte Hautpflegemittel / Gewohnheiten / Wünsche / Sonstiges", 10), 15, 0, 3, 1);
            grid2.AddChild(Mem(seite, 1141), 15, 1, 3, 3);

            seite.Content = new StackLayout
            {
                Orientation = Orientation,
                Children =
                {
                    new Frame {Content = grid1,BackgroundColor = Theme.Formular },
                    new Frame {Content = grid2,BackgroundColor = Theme.FormularAlternating }
                }
            };
        }

        /// <summary>
        /// Page 1002.3 holds sections 5 and 6.
        /// </summary>
        void _3()
        {
            FormularSeite seite = AddSeite("1002.3");

            Grid grid1 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 5 is laid out three columns wide. Its heading spans 3, its Txt controls
            // mostly sit alone in column 2, and its Mem controls span columns 1 and 2.
            grid1.AddChild(Lbl(seite, "5 Essen und Trinken", 10), 0, 0, 1, 3);
            grid1.AddChild(Chk(seite, 501, "Mangelernährung"),1, 0, 1, 1);
            grid1.AddChild(Chk(seite, 502, "Gefahr der Mangelernährung"),1, 1, 1, 1);
            grid1.AddChild(Txt(seite, 6),1, 2, 1, 1);
            grid1.AddChild(Chk(seite, 503, "Flüssigkeitsmangel"),2, 0, 1, 1);
            grid1.AddChild(Chk(seite, 504, "Gefahr von Flüssigkeitsmangel"),2, 1, 1, 1);
            grid1.AddChild(Txt(seite, 5),2, 2, 1, 1);
            // As on page 1002.1, captions with a hard line break in the string are passed 0 as the
            // last argument. Other captions here pass 10.
            grid1.AddChild(Lbl(seite, "Zubereiten von\r\nEssen u. Trinken", 0), 3, 0, 1, 1);
            grid1.AddChild(Chk(seite, 505, "eingeschränkt"), 3, 1, 1, 1);
            grid1.AddChild(Txt(seite, 22), 3, 2, 1, 1);
            grid1.AddChild(Lbl(seite, "Nahrungsaufnahme", 10), 4, 0, 1, 1);
            grid1.AddChild(Chk(seite, 506, "eingeschränkt"), 4, 1, 1, 1);
            grid1.AddChild(Txt(seite, 21), 4, 2, 1, 1);
            grid1.AddChild(Lbl(seite, "Flüssigkeits-\r\naufnahme", 0), 5, 0, 1, 1);
            grid1.AddChild(Chk(seite, 507, "eingeschränkt"), 5, 1, 1, 1);
            grid1.AddChild(Txt(seite, 20), 5, 2, 1, 1);
            // Rows 6 and 7 start with a check box and have no caption. Their Txt spans columns 1
            // and 2 so that each row still ends at the grid's right edge.
            grid1.AddChild(Chk(seite, 508, "Ernährung über PEG"),6, 0, 1, 1);
            grid1.AddChild(Txt(seite, 17), 6, 1, 1, 2);
            grid1.AddChild(Chk(seite, 509, "Schluckstörung"),7, 0, 1, 1);
            grid1.AddChild(Txt(seite, 4), 7, 1, 1, 2);
            // This long caption takes columns 0 and 1, so its Txt moves to column 2 alone.
            grid1.AddChild(Chk(seite, 510, "Beeinträchtigter Geruchs- und Geschmackssinn"),8, 0, 1, 2);
            grid1.AddChild(Txt(seite, 3), 8, 2, 1, 1);
            grid1.AddChild(Chk(seite, 511, "Übergewicht"),9, 0, 1, 1);
            grid1.AddChild(Chk(seite, 512, "Untergewicht"),9, 1, 1, 1);
            grid1.AddChild(Txt(seite, 1),9, 2, 1, 1);
            grid1.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 10, 0, 3, 1);
            grid1.AddChild(Mem(seite, 19),10, 1, 3, 2);
            grid1.AddChild(Lbl(seite, "bevorzugte Speisen und Getränke / Gewohnheiten / Wünsche / Sonstiges", 10), 13, 0, 3, 1);
            grid1.AddChild(Mem(seite, 18),13, 1, 3, 2);

            Grid grid2 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 6 returns to four columns. Most of its Txt controls span columns 1 to 3 and
            // sit beside a single check box.
            grid2.AddChild(Lbl(seite, "6 Ausscheiden", 10), 0, 0, 1, 4);
            grid2.AddChild(Chk(seite, 601, "Harninkontinenz"), 1, 0, 1, 1);
            grid2.AddChild(Txt(seite, 2001), 1, 1, 1, 3);
            grid2.AddChild(Chk(seite, 602, "Stuhlinkontinenz"), 2, 0, 1, 1);
            grid2.AddChild(Txt(seite, 2011), 2, 1, 1, 3);
            grid2.AddChild(Lbl(seite, "Aufsuchen der Toilette", 10), 3, 0, 1, 1);
            grid2.AddChild(Chk(seite, 603, "eingeschränkt"), 3, 1, 1, 1);
            grid2.AddChild(Txt(seite, 2021), 3, 2, 1, 2);
            grid2.AddChild(Chk(seite, 604, "Obstipation"),4, 0, 1, 1);
            // Check box 609 sits in row 4 next to 604, ahead of 605 to 608 in the rows below. The
            // numbers do not have to follow the visual order.
            grid2.AddChild(Chk(seite, 609, "Gefahr der Obstipation"),4, 1, 1, 1);
            grid2.AddChild(Txt(seite, 7), 4, 2, 1, 2);
            grid2.AddChild(Chk(seite, 605, "Diarrhoe"),5, 0, 1, 1);
            grid2.AddChild(Txt(seite, 2), 5, 1, 1, 3);
            grid2.AddChild(Chk(seite, 606, "Anus praeter"),6, 0, 1, 1);
            grid2.AddChild(Txt(seite, 2041), 6, 1, 1, 3);
            grid2.AddChild(Chk(seite, 607, "Blasenkatheter"),7, 0, 1, 1);
            grid2.AddChild(Txt(seite, 2051), 7, 1, 1, 3);
            grid2.AddChild(Chk(seite, 608, "Inkontinenz- hilfsmittel"),8, 0, 1, 1);
            grid2.AddChild(Txt(seite, 2061), 8, 1, 1, 3);
            grid2.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 9, 0, 3, 1);
            grid2.AddChild(Mem(seite, 2081), 9, 1, 3, 3);
            grid2.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 12,0,3,1);
            grid2.AddChild(Mem(seite, 2101), 12, 1, 3, 3);

            seite.Content = new StackLayout
            {
                Orientation = Orientation,
                Children =
                {
                    new Frame {Content = grid1,BackgroundColor = Theme.Formular },
                    new Frame {Content = grid2,BackgroundColor = Theme.FormularAlternating }
                }
            };
        }

        /// <summary>
        /// Page 1002.4 holds sections 7, 8 and 9 in three frames. Their colours run Formular,
        /// Alternating, Formular.
        /// </summary>
        void _4()
        {
            FormularSeite seite = AddSeite("1002.4");

            Grid grid1 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 7's heading spans three columns, but its Txt controls start at column 2 and
            // span two. That reaches column 3, so the grid ends up four columns wide.
            grid1.AddChild(Lbl(seite, "7 Sich kleiden", 10), 0, 0, 1, 3);
            grid1.AddChild(Lbl(seite, "Kleidungs- wechsel OK", 10), 1, 0, 1, 1);
            grid1.AddChild(Chk(seite, 701, "eingeschränkt"), 1, 1, 1, 1);
            grid1.AddChild(Txt(seite, 6), 1, 2, 1, 2);
            grid1.AddChild(Lbl(seite, "Kleidungs- wechsel UK", 10), 2, 0, 1, 1);
            grid1.AddChild(Chk(seite, 702, "eingeschränkt"), 2, 1, 1, 1);
            grid1.AddChild(Txt(seite, 5), 2, 2, 1, 2);
            grid1.AddChild(Lbl(seite, "Wahl angemes-\r\nsener Kleidung", 10), 3, 0, 1, 1);
            grid1.AddChild(Chk(seite, 703, "eingeschränkt"), 3, 1, 1, 1);
            grid1.AddChild(Txt(seite, 4), 3, 2, 1, 2);
            grid1.AddChild(Chk(seite, 704, "Stützkorsett"),4, 0, 1, 1);
            grid1.AddChild(Chk(seite, 705, "Arm/Beinprothese"),4, 1, 1, 1);
            grid1.AddChild(Txt(seite, 3), 4, 2, 1, 2);
            // The two Mem blocks in this section span four rows each, instead of the three used
            // elsewhere. The second block therefore starts at row 5 + 4 = 9.
            grid1.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 5, 0, 4, 1);
            grid1.AddChild(Mem(seite, 2), 5, 1, 4, 3);
            grid1.AddChild(Lbl(seite, "bevorzugte Kleidung / Gewohnheiten / Wünsche / Sonstiges", 10), 9, 0, 4, 1);
            grid1.AddChild(Mem(seite, 1),9, 1, 4, 3);

            Grid grid2 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 8 pairs each check box in column 0 with a Txt that spans columns 1 to 3.
            grid2.AddChild(Lbl(seite, "8 Ruhen und Schlafen", 10), 0, 0, 1, 4);
            grid2.AddChild(Chk(seite, 801, "Gesteigerte\r\nMüdigkeit"), 1, 0, 1, 1);
            grid2.AddChild(Txt(seite, 1001), 1, 1, 1, 3);
            grid2.AddChild(Chk(seite, 802, "Ruhepausen"), 2, 0, 1, 1);
            grid2.AddChild(Txt(seite, 7), 2, 1, 1, 3);
            grid2.AddChild(Chk(seite, 803, "Schlafstörungen"), 3, 0, 1, 1);
            grid2.AddChild(Txt(seite, 1021), 3, 1, 1, 3);
            grid2.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 4, 0, 3, 1);
            grid2.AddChild(Mem(seite, 1041), 4, 1, 3, 3);
            grid2.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 7, 0, 3, 1);
            grid2.AddChild(Mem(seite, 1061), 7, 1, 3, 3);

            // Section 9 mixes a two-check-box row, a check box with a wide Txt, and a check box
            // that spans three columns with no Txt beside it.
            Grid grid3 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            grid3.AddChild(Lbl(seite, "9 Sich beschäftigen", 10), 0, 0, 1, 4);
            grid3.AddChild(Chk(seite, 901, "Machtlosigkeit"), 1, 0, 1, 1);
            grid3.AddChild(Chk(seite, 902, "unstrukturiert"), 1, 1, 1, 1);
            grid3.AddChild(Txt(seite, 2001), 1, 2, 1, 2);
            grid3.AddChild(Chk(seite, 903, "Hobbies/\r\nInteressen"), 2, 0, 1, 1);
            grid3.AddChild(Txt(seite, 2011), 2, 1, 1, 3);
            // This check box spans columns 0 to 2 and has no Txt next to it, so only its checked
            // state is captured for this row.
            grid3.AddChild(Chk(seite, 904, "Eingeschränkte Alltagskompetenz nach §45b SGB XI"), 3, 0, 1, 3);
            grid3.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 4, 0, 3, 1);
            grid3.AddChild(Mem(seite, 2031), 4, 1, 3, 3);
            grid3.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 7, 0, 3, 1);
            grid3.AddChild(Mem(seite, 2051), 7, 1, 3, 3);

            // Three frames alternate colours so that neighbouring sections stand apart. A fourth
            // grid would need Theme.FormularAlternating to keep the pattern.
            seite.Content = new StackLayout
            {
                Orientation = Orientation,
                Children =
                {
                    new Frame {Content = grid1,BackgroundColor = Theme.Formular },
                    new Frame {Content = grid2,BackgroundColor = Theme.FormularAlternating },
                    new Frame {Content = grid3,BackgroundColor = Theme.Formular }
                }
            };
        }

        /// <summary>
        /// Page 1002.5 holds sections 10 to 13 in four frames. Unlike the other pages, the first
        /// frame here uses Theme.FormularAlternating.
        /// </summary>
        void _5()
        {
            FormularSeite seite = AddSeite("1002.5");

            Grid grid1 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // The section 10 heading spans three columns, while its Txt controls span columns 2
            // and 3. The grid therefore also becomes four columns wide.
            grid1.AddChild(Lbl(seite, "10 Sich als Mann und Frau fühlen und verhalten", 10), 0, 0, 1, 3);
            // Check-box numbers in this section start at 1001. These are the same values used by
            // some Txt controls on other pages; they are passed to Chk here, not to Txt.
            grid1.AddChild(Chk(seite, 1001, "Unangemessener Umgang\r\nmit Nähe und Distanz"), 1, 0, 1, 2);
            grid1.AddChild(Txt(seite, 5), 1, 2, 1, 2);
            grid1.AddChild(Lbl(seite, "Schamgefühle", 10), 2, 0, 1, 1);
            grid1.AddChild(Chk(seite, 1002, "verändert"), 2, 1, 1, 1);
            grid1.AddChild(Txt(seite, 1011), 2, 2, 1, 2);
            // This row holds only two check boxes, each two columns wide, and no Txt.
            grid1.AddChild(Chk(seite, 1003, "Vergewaltigungssyndrom"), 3, 0, 1, 2);
            grid1.AddChild(Chk(seite, 1004, "Körperbildstörungen"), 3, 2, 1, 2);
            grid1.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 4, 0, 3, 1);
            grid1.AddChild(Mem(seite, 2), 4, 1, 3, 3);
            grid1.AddChild(Lbl(seite, "bevorzugte Kleidung / Gewohnheiten / Wünsche / Sonstiges", 10), 7, 0, 3, 1);
            grid1.AddChild(Mem(seite, 1), 7, 1, 3, 3);

            Grid grid2 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 11 keeps the caption, check box and two-column Txt pattern. Its Txt and Mem
            // numbers are in the 3001 to 3091 range.
            grid2.AddChild(Lbl(seite, "11 Für Sicherheit sorgen", 10), 0, 0, 1, 4);
            grid2.AddChild(Lbl(seite, "Räumliche\r\nAusstattung", 10), 1, 0, 1, 1);
            grid2.AddChild(Chk(seite, 1101, "zu verbessern"), 1, 1, 1, 1);
            grid2.AddChild(Txt(seite, 3001), 1, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Haushaltsführung", 10), 2, 0, 1, 1);
            grid2.AddChild(Chk(seite, 1102, "eingeschränkt"), 2, 1, 1, 1);
            grid2.AddChild(Txt(seite, 3011), 2, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Medikamente", 10), 3, 0, 1, 1);
            grid2.AddChild(Chk(seite, 1103, "eingeschränkt"), 3, 1, 1, 1);
            grid2.AddChild(Txt(seite, 3021), 3, 2, 1, 2);
            grid2.AddChild(Lbl(seite, "Akzeptanz profes-\r\nsioneller Hilfe", 10), 4, 0, 1, 1);
            grid2.AddChild(Chk(seite, 1104, "eingeschränkt"), 4, 1, 1, 1);
            grid2.AddChild(Txt(seite, 3041), 4, 2, 1, 2);
            // Row 5 fills all four columns with check boxes 1105 to 1108, one per column. The
            // free-text control for these risks sits in row 6, beside check box 1109.
            grid2.AddChild(Chk(seite, 1105, "Sturzgefahr"), 5,0,1,1);
            grid2.AddChild(Chk(seite, 1106, "Aspirationsgefahr"), 5, 1, 1, 1);
            grid2.AddChild(Chk(seite, 1107, "Infektionsgefahr"), 5, 2, 1, 1);
            grid2.AddChild(Chk(seite, 1108, "Suizidgefahr"), 5, 3, 1, 1);
            grid2.AddChild(Chk(seite, 1109, "Verletzungs-\r\ngefahr"), 6, 0, 1, 1);
            grid2.AddChild(Txt(seite, 3), 6, 1, 1, 3);
            grid2.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 7, 0, 3, 1);
            grid2.AddChild(Mem(seite, 3071), 7, 1, 3, 3);
            grid2.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 10, 0, 3, 1);
            grid2.AddChild(Mem(seite, 3091), 10, 1, 3, 3);

            Grid grid3 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 12 widens the caption to two columns. The check box moves to column 2 and
            // the Txt takes column 3 alone.
            grid3.AddChild(Lbl(seite, "12 Soziale Bereiche des Lebens sichern", 10), 0, 0, 1, 4);
            grid3.AddChild(Lbl(seite, "Soziales Netz / Familie", 10), 1, 0, 1, 2);
            grid3.AddChild(Chk(seite, 1201, "eingeschränkt"), 1, 2, 1, 1);
            grid3.AddChild(Txt(seite, 4001), 1, 3, 1, 1);
            grid3.AddChild(Lbl(seite, "Entscheidungsfähigkeit", 10), 2, 0, 1, 2);
            grid3.AddChild(Chk(seite, 1203, "eingeschränkt"), 2, 2, 1, 1);
            grid3.AddChild(Txt(seite, 2), 2, 3, 1, 1);
            // The check-box numbers in this section go 1201, 1203, 1204, 1205; the numbers only
            // have to identify each box.
            grid3.AddChild(Chk(seite, 1204, "Gefahr der sozialen Isolation"), 3,0,1,2);
            grid3.AddChild(Txt(seite, 1), 3, 2, 1, 2);
            grid3.AddChild(Chk(seite, 1205, "Überlastung der pflegenden\r\nAngehörigen"), 4,0,1,2);
            grid3.AddChild(Txt(seite, 4), 4, 2, 1, 2);
            grid3.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 5, 0, 3, 1);
            grid3.AddChild(Mem(seite, 4031), 5, 1, 3, 3);
            grid3.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 8, 0, 3, 1);
            grid3.AddChild(Mem(seite, 4051), 8, 1, 3, 3);

            Grid grid4 = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            // Section 13 uses Txt and Mem numbers in the 1051 and 2011 to 2061 range, values also
            // used on earlier pages with their own seite.
            grid4.AddChild(Lbl(seite, "13 Mit existenziellen Erfahrungen des Lebens umgehen", 10), 0, 0, 1, 4);
            grid4.AddChild(Lbl(seite, "Gefährdende Erfahrungen", 10), 1, 0, 1, 1);
            grid4.AddChild(Chk(seite, 1301, "Angst"), 1, 1, 1, 1);
            grid4.AddChild(Chk(seite, 1302, "Hoffnungs-\r\nlosigkeit"), 1, 2, 1, 1);
            grid4.AddChild(Txt(seite, 2011), 1, 3, 1, 1);
            grid4.AddChild(Chk(seite, 1303, "Schmerzen"),2, 0,1,1);
            grid4.AddChild(Txt(seite, 1051), 2, 1, 1, 3);
            // The middle check box in this row spans columns 1 and 2, which pushes the third one
            // to column 3.
            grid4.AddChild(Chk(seite, 1304, "Verwirrtheit akut"),3, 0,1, 1);
            grid4.AddChild(Chk(seite, 1305, "Verwirrtheit chronisch"),3, 1, 1, 2);
            grid4.AddChild(Chk(seite, 1306, "Trauer"),3, 3, 1, 1);
            grid4.AddChild(Lbl(seite, "Fähigkeiten / Resourcen / Probleme", 10), 4, 0, 3, 1);
            grid4.AddChild(Mem(seite, 2041), 4, 1, 3, 3);
            grid4.AddChild(Lbl(seite, "Gewohnheiten / Wünsche / Sonstiges", 10), 7, 0, 3, 1);
            grid4.AddChild(Mem(seite, 2061), 7, 1, 3, 3);

            // The four frames alternate colours starting with Theme.FormularAlternating. This
            // keeps the contrast between neighbours, with the pairs swapped compared with the
            // other pages.
            seite.Content = new StackLayout
            {
                Orientation = Orientation,
                Children =
                {
                    new Frame {Content = grid1,BackgroundColor = Theme.FormularAlternating },
                    new Frame {Content = grid2,BackgroundColor = Theme.Formular },
                    new Frame {Content = grid3,BackgroundColor = Theme.FormularAlternating },
                    new Frame {Content = grid4,BackgroundColor = Theme.Formular }
                }
            };
        }

#endregion

    }
}
