// Phone stand-in: the screen as text. It lists the current page (title, toolbar, visible elements
// numbered) and any open alert, and takes the user's commands for the numbered elements.
using System.Globalization;
using System.Text;
using CarouselView.FormsPlugin.Abstractions;
using CareTour.Views;
using CheckBox = Plugin.InputKit.Shared.Controls.CheckBox;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace CareTour.Phone
{
    public class Screen
    {
        readonly Application app;
        readonly PhoneSpeech speech;
        readonly List<object> dialogs = new List<object>();
        readonly List<Action<string>> targets = new List<Action<string>>();
        readonly Dictionary<int, Element> elements = new Dictionary<int, Element>();
        StringBuilder text;

        public Screen(Application app, PhoneSpeech speech)
        {
            this.app = app;
            this.speech = speech;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => dialogs.Add(a));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) => dialogs.Add(a));
        }

        NavigationPage Navigation => app.MainPage as NavigationPage;

        Page CurrentPage => Navigation?.CurrentPage ?? app.MainPage;

        /// <summary>The screen as text; numbers the elements for the next command.</summary>
        public string Render()
        {
            text = new StringBuilder();
            targets.Clear();
            elements.Clear();
            var page = CurrentPage;
            text.AppendLine($"=== {page.Title} ===");
            foreach (var item in page.ToolbarItems)
                Add($"[{item.Text}] (Menü)", _ => ((IMenuItemController)item).Activate(), null);
            Walk(page);
            foreach (var dialog in dialogs)
            {
                if (dialog is AlertArguments alert)
                    text.AppendLine($"! Meldung \"{alert.Title}\": {OneLine(alert.Message)}  => {string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}");
                else if (dialog is ActionSheetArguments sheet)
                    text.AppendLine($"! Auswahl \"{sheet.Title}\": {string.Join(" | ", sheet.Buttons.Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null))}");
                else if (dialog is ContextMenu menu)
                    text.AppendLine($"! Kontextmenü: {string.Join(" | ", menu.Items.Select(i => i.Text))}");
            }
            return text.AppendLine().ToString();
        }

        /// <summary>Lines of a text joined by " / ", so an empty line only ends a screen.</summary>
        static string OneLine(string text) => string.Join(" / ", (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

        void Add(string line, Action<string> action, Element element)
        {
            targets.Add(action);
            if (element != null)
                elements[targets.Count] = element;
            text.AppendLine($"{targets.Count,3} {OneLine(line)}");
        }

        static bool Tappable(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static void Tap(View view)
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                tap.SendTapped(view);
        }

        static string Off(VisualElement element) => element.IsEnabled ? "" : " (aus)";

        void Walk(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;

            switch (element)
            {
                case CheckBox check:
                    Add($"{(check.IsChecked ? "[x]" : "[ ]")} {check.Text}{Off(check)}", _ => Tap(check), check);
                    return;
                case SignaturePadCanvasView pad:
                    Add($"Unterschriftfeld: {pad.StrokeCount} Striche, {pad.Points.Count()} Punkte{Off(pad)}", _ => { }, pad);
                    return;
                case ZXingScannerView scanner:
                    Add($"Kamera{(scanner.IsScanning ? " (scannt)" : "")}", _ => { }, scanner);
                    return;
                case CarouselViewControl carousel:
                    Add($"Karussell {carousel.Position + 1}/{carousel.Count}", _ => { }, carousel);
                    break;
                case Button button:
                    Add($"[{button.Text}]{Off(button)}", _ => { button.SendPressed(); button.SendReleased(); button.SendClicked(); }, button);
                    return;
                case SearchBar search:
                    Add($"Suche \"{search.Placeholder}\": {search.Text}", _ => { }, search);
                    return;
                case InputView input:
                    Add($"Eingabe \"{(input as Entry)?.Placeholder ?? (input as Editor)?.Placeholder}\": {(input as Entry)?.Text ?? (input as Editor)?.Text}{Off(input)}", _ => { }, input);
                    return;
                case Switch sw:
                    Add($"Schalter: {(sw.IsToggled ? "an" : "aus")}{Off(sw)}", _ => sw.IsToggled = !sw.IsToggled, sw);
                    return;
                case DatePicker date:
                    Add($"Datum: {date.Date.ToString(date.Format)}{Off(date)}", _ => { }, date);
                    return;
                case TimePicker time:
                    Add($"Zeit: {DateTime.Today.Add(time.Time).ToString(time.Format)}{Off(time)}", _ => { }, time);
                    return;
                case ListView list:
                    WalkList(list);
                    return;
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text) || Tappable(label))
                        Add(label.Text + (Tappable(label) ? " (tippen)" : ""), _ => Tap(label), label);
                    return;
                case Image image:
                    if (Tappable(image))
                        Add($"Bild {(image.Source as FileImageSource)?.File}", _ => Tap(image), image);
                    return;
                case IconView icon:
                    if (Tappable(icon))
                        Add($"Symbol {icon.Source}", _ => Tap(icon), icon);
                    return;
                case View view when Tappable(view):
                    Add($"Fläche: {string.Join(" ", Texts(view))}", _ => Tap(view), view);
                    break;
            }

            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child);
        }

        static IEnumerable<string> Texts(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            if (element is Label label && !string.IsNullOrEmpty(label.Text))
                yield return label.Text;
            if (element is Image image && image.Source is FileImageSource file)
                yield return $"<{file.File}>";
            foreach (var child in ((IElementController)element).LogicalChildren)
                foreach (var t in Texts(child))
                    yield return t;
        }

        void WalkList(ListView list)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                int index = i;
                string cellText = cell is TextCell textCell ? textCell.Text + " | " + textCell.Detail
                    : cell is ViewCell viewCell ? string.Join(" | ", Texts(viewCell.View)) : cell.ToString();
                string menu = cell.ContextActions.Count > 0 ? " (Menü: " + string.Join(", ", cell.ContextActions.Select(m => m.Text)) + ")" : "";
                Add($"Zeile: {cellText}{menu}", command =>
                {
                    if (command == "menu")
                        dialogs.Add(new ContextMenu(cell.ContextActions.ToList()));
                    else
                        list.NotifyRowTapped(index, cell);
                }, cell);
                if (cell is ViewCell vc)
                    WalkTappables(vc.View);
            }
        }

        /// <summary>Icons and labels inside a row that take a tap of their own.</summary>
        void WalkTappables(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is View view && Tappable(view))
                Add($"  in der Zeile: {(view as Label)?.Text ?? (view as IconView)?.Source ?? ((view as Image)?.Source as FileImageSource)?.File ?? string.Join(" ", Texts(view))}", _ => Tap(view), view);
            foreach (var child in ((IElementController)element).LogicalChildren)
                WalkTappables(child);
        }

        class ContextMenu
        {
            public ContextMenu(List<MenuItem> items) => Items = items;

            public List<MenuItem> Items { get; }
        }

        Element Target(string number, out Action<string> action)
        {
            int n = int.Parse(number, CultureInfo.InvariantCulture);
            if (n < 1 || n > targets.Count)
                throw new ArgumentException("Kein Element " + n);
            action = targets[n - 1];
            return elements.TryGetValue(n, out var element) ? element : null;
        }

        /// <summary>Carries out one command; runs on the main thread.</summary>
        public void Execute(string line)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Length > parts[0].Length ? line.Substring(parts[0].Length + 1) : "";
            string arg2 = parts.Length > 2 ? parts[2] : "";
            Action<string> action;
            switch (parts[0])
            {
                case "tap":
                    Target(parts[1], out action);
                    action("tap");
                    break;
                case "menu":
                    Target(parts[1], out action);
                    action("menu");
                    break;
                case "type":
                    switch (Target(parts[1], out _))
                    {
                        case SearchBar search: search.Text = arg2; search.OnSearchButtonPressed(); break;
                        case Entry entry: entry.Text = arg2; entry.SendCompleted(); break;
                        case Editor editor: editor.Text = arg2; editor.SendCompleted(); break;
                        default: throw new ArgumentException("Keine Eingabe");
                    }
                    break;
                case "toggle":
                    Target(parts[1], out action);
                    action("toggle");
                    break;
                case "date":
                    ((DatePicker)Target(parts[1], out _)).Date = DateTime.ParseExact(arg2, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                case "time":
                    ((TimePicker)Target(parts[1], out _)).Time = TimeSpan.ParseExact(arg2, "hh\\:mm", CultureInfo.InvariantCulture);
                    break;
                case "swipe":
                    if (!((CarouselViewControl)Target(parts[1], out _)).Swipe(arg2 == "left"))
                        Console.WriteLine("» Wischen nicht möglich");
                    break;
                case "answer":
                    Answer(rest);
                    break;
                case "back":
                    if (dialogs.Count > 0)
                        Answer(null);
                    else if (!Navigation.SendBackButtonPressed())
                        Console.WriteLine("» App im Hintergrund");
                    break;
                case "say":
                    if (!speech.Say(rest))
                        Console.WriteLine("» Spracheingabe nicht aktiv");
                    break;
                case "sign":
                    var points = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(','))
                        .Select(p => new Point(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture)));
                    var pad = Find<SignaturePadCanvasView>(CurrentPage) ?? throw new ArgumentException("Kein Unterschriftfeld");
                    if (!pad.AddStroke(points.ToList()))
                        Console.WriteLine("» Unterschriftfeld gesperrt");
                    break;
                case "scan":
                    var scanner = Find<ZXingScannerView>(CurrentPage) ?? throw new ArgumentException("Keine Kamera");
                    if (!scanner.Scan(rest))
                        Console.WriteLine("» Kein Code erkannt");
                    break;
                case "timers":
                    Console.WriteLine($"» Timer: {PlatformServices.RunningTimers} laufen");
                    break;
                default:
                    throw new ArgumentException("Unbekannter Befehl: " + parts[0]);
            }
        }

        void Answer(string reply)
        {
            if (dialogs.Count == 0)
                throw new ArgumentException("Keine Meldung offen");
            var dialog = dialogs[dialogs.Count - 1];
            dialogs.RemoveAt(dialogs.Count - 1);
            switch (dialog)
            {
                case AlertArguments alert:
                    alert.SetResult(reply != null && reply == alert.Accept);
                    break;
                case ActionSheetArguments sheet:
                    sheet.SetResult(reply ?? sheet.Cancel);
                    break;
                case ContextMenu menu:
                    var item = menu.Items.FirstOrDefault(i => i.Text == reply);
                    if (item != null)
                        ((IMenuItemController)item).Activate();
                    break;
            }
        }

        static T Find<T>(Element element) where T : Element
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return null;
            if (element is T found)
                return found;
            return ((IElementController)element).LogicalChildren.Select(Find<T>).FirstOrDefault(f => f != null);
        }
    }
}
