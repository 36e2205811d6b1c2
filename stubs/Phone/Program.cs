// Phone stand-in: does the host's part for the SyraVan app on this machine. It creates App, runs
// its lifecycle, lays the top page out at a phone's size, sends Appearing and Disappearing as the
// top page changes, shows alerts, and turns typed commands (one a line, each run once the app has
// gone idle) into taps, typing and scans. It prints the screen as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GraphQL.Client.Http;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace Phone
{
    static class Program
    {
        /// <summary>
        /// Every page gets this fixed 360 by 640 area, whatever the machine's screen.
        /// </summary>
        const double ScreenWidth = 360, ScreenHeight = 640;

        static readonly MainQueue queue = new MainQueue();
        static PlatformServices services;
        static Application app;
        static Page shown;
        static readonly List<object> dialogs = new List<object>();
        static DateTime lastWork = DateTime.Now, waitUntil;

        static int Main()
        {
            queue.ThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(queue);
            services = new PlatformServices(queue);
            Device.PlatformServices = services;
            Device.Info = new PhoneInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            // An alert is printed and kept in dialogs instead of being drawn; its task stays open
            // until an answer command sets its result.
            MessagingCenter.Subscribe<Page, AlertArguments>(queue, Page.AlertSignalName, (page, args) => queue.Work.Add(() =>
            {
                dialogs.Add(args);
                Console.WriteLine($"ALERT: {args.Title}: {args.Message} [{string.Join("/", new[] { args.Accept, args.Cancel }.Where(b => b != null))}]");
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(queue, Page.ActionSheetSignalName, (page, args) => queue.Work.Add(() =>
            {
                dialogs.Add(args);
                Console.WriteLine($"ACTION SHEET: {args.Title}: {string.Join(" | ", args.Buttons)}");
            }));

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            queue.Work.Add(() =>
            {
                app = new SyraVan.App();
                app.SendStart();
            });

            bool prompted = false;
            while (!services.Quit)
            {
                if (queue.Work.TryTake(out Action work, 20))
                {
                    lastWork = DateTime.Now;
                    prompted = false;
                    run(work);
                    continue;
                }
                if (app == null || (DateTime.Now - lastWork).TotalMilliseconds < 150 || GraphQLHttpClient.Pending > 0 || DateTime.Now < waitUntil)
                    continue;
                run(() => layout(top()));
                if (queue.Work.Count > 0)
                    continue;
                if (!prompted)
                {
                    Console.WriteLine("ready");
                    prompted = true;
                }
                if (commands.IsCompleted && commands.Count == 0)
                    break;
                if (commands.TryTake(out string command, 20))
                {
                    Console.WriteLine("> " + command);
                    lastWork = DateTime.Now;
                    prompted = false;
                    run(() => execute(command.Trim()));
                }
            }
            return 0;
        }

        static void run(Action work)
        {
            try
            {
                work();
                updateTop();
            }
            catch (Exception e)
            {
                // An exception thrown by any work is printed and the loop goes on, where on a
                // phone an unhandled exception ends the app.
                Console.WriteLine("exception: " + e);
            }
        }

        static Page top()
        {
            var popups = PopupNavigation.Instance.PopupStack;
            if (popups.Count > 0)
                return popups[popups.Count - 1];
            var modals = app.NavigationProxy.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
        }

        /// <summary>
        /// As a phone does, the page that comes on top appears and the one it covers disappears.
        /// </summary>
        static void updateTop()
        {
            while (app != null && top() != shown)
            {
                shown?.SendDisappearing();
                shown = top();
                layout(shown);
                shown.SendAppearing();
            }
        }

        static void layout(Page page)
        {
            page.Layout(new Rectangle(0, 0, ScreenWidth, ScreenHeight));
            layoutTree(page);
        }

        static void layoutTree(Element element)
        {
            if (element is VisualElement visual)
            {
                // On a phone the renderers set IsPlatformEnabled; here every element reached is
                // flagged so that Xamarin.Forms measures and lays it out.
                visual.IsPlatformEnabled = true;
                if (!visual.IsVisible)
                    return;
            }
            if (element is Layout layout)
                layout.ForceLayout();
            if (element is Page page)
                page.ForceLayout();
            if (element is ListView list)
                foreach (var cell in list.TemplatedItems.OfType<ViewCell>())
                {
                    cell.View.IsPlatformEnabled = true;
                    // Cells get no native renderer, so each ViewCell is measured at the list's
                    // width and laid out by hand at its own margin from the list's corner, not in
                    // rows one below another as on a phone.
                    double height = cell.View.Measure(list.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                    cell.View.Layout(new Rectangle(cell.View.Margin.Left, cell.View.Margin.Top, list.Width - cell.View.Margin.HorizontalThickness, height - cell.View.Margin.VerticalThickness));
                    layoutTree(cell.View);
                }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                layoutTree(child);
        }

        /// <summary>
        /// The visible elements of a page in screen order, as they are numbered on the screen.
        /// </summary>
        static List<VisualElement> elements(Element element, List<VisualElement> found = null)
        {
            found ??= new List<VisualElement>();
            if (element is VisualElement visual)
            {
                if (!visual.IsVisible)
                    return found;
                if (visual is Label || visual is Entry || visual is Picker || visual is Button || visual is ListView || visual is ProgressBar
                    || visual is SKCanvasView || visual is ZXingScannerView || visual.TranslationY != 0)
                    found.Add(visual);
                if (visual is ListView)
                    return found;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                elements(child, found);
            return found;
        }

        /// <summary>
        /// x:Name of each element, read from the fields of the page and views that hold it.
        /// </summary>
        static Dictionary<object, string> names(Element root)
        {
            var map = new Dictionary<object, string>();
            void walk(Element element)
            {
                for (var type = element.GetType(); type.Assembly != typeof(Element).Assembly; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(element) is Element named && !map.ContainsKey(named))
                            map[named] = field.Name;
                foreach (var child in ((IElementController)element).LogicalChildren)
                    walk(child);
                if (element is ListView list)
                    foreach (var cell in list.TemplatedItems.OfType<ViewCell>())
                        walk(cell.View);
            }
            walk(root);
            return map;
        }

        static string describe(VisualElement element, Dictionary<object, string> map)
        {
            string name = map.TryGetValue(element, out string n) ? n + " " : "";
            string state = enabled(element) ? "" : " (disabled)";
            switch (element)
            {
                case Label label:
                    return "label " + name + label.Text;
                case Entry entry:
                    return $"entry {name}\"{entry.Text}\" ({entry.Placeholder}){state}{(entry.IsFocused ? " focused" : "")}";
                case Picker picker:
                    return $"picker {name}{string.Join(" | ", picker.Items)} = {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "none")}{state}";
                case Button button:
                    return $"button {name}\"{button.Text}\"{state}";
                case ProgressBar bar:
                    return $"progress {name}{bar.Progress:0.00}";
                case SKCanvasView canvas:
                    return $"canvas {name}{canvas.Width}x{canvas.Height} rotation {canvas.Rotation}{(canvas.Snapshot == null ? " blank" : " painted")}";
                case ZXingScannerView scanner:
                    return "camera " + name + (scanner.IsScanning && scanner.IsAnalyzing ? "scanning" : "paused");
                case ListView list:
                    var rows = list.TemplatedItems.Select((cell, i) => $"\n    row {i}: " + (cell is TextCell text
                        ? text.Text + (text.Detail == null ? "" : " | " + text.Detail)
                        : string.Join(" | ", elements(((ViewCell)cell).View).Select(e => describe(e, map))))).ToList();
                    return $"list {name}{rows.Count} rows" + string.Concat(rows);
                default:
                    return $"layout {name}moved by {element.TranslationY}";
            }
        }

        static void show()
        {
            var page = top();
            var map = names(page);
            var shownPage = page is NavigationPage navigation ? navigation.CurrentPage : page;
            Console.WriteLine($"== {shownPage.GetType().Name} \"{shownPage.Title}\"");
            int i = 0;
            foreach (var element in elements(page))
                Console.WriteLine($"[{++i}] " + describe(element, map));
            foreach (var dialog in dialogs)
                Console.WriteLine(dialog is AlertArguments alert ? $"ALERT: {alert.Title}: {alert.Message}" : "ACTION SHEET: " + ((ActionSheetArguments)dialog).Title);
        }

        static VisualElement find(string key)
        {
            var page = top();
            var map = names(page);
            var list = elements(page);
            if (int.TryParse(key, out int number) && number >= 1 && number <= list.Count)
                return list[number - 1];
            return list.FirstOrDefault(e => map.TryGetValue(e, out string name) && name == key)
                ?? throw new ArgumentException("no element " + key + " on the screen");
        }

        /// <summary>
        /// As a renderer does, an element inside a disabled layout is disabled too.
        /// </summary>
        static bool enabled(Element element) =>
            element == null || (!(element is VisualElement visual) || visual.IsEnabled) && enabled(element.Parent);

        static void focus(Entry entry, bool focused) =>
            ((IElementController)entry).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focused);

        static void execute(string command)
        {
            string[] words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string arg(int i) => words.Length > i ? words[i] : throw new ArgumentException("missing argument");
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "show":
                    show();
                    break;
                case "tap":
                    tap(find(arg(1)), words.Length > 2 ? int.Parse(words[2]) : -1);
                    break;
                case "focus":
                    foreach (var entry in elements(top()).OfType<Entry>().Where(e => e.IsFocused))
                        focus(entry, false);
                    focus((Entry)find(arg(1)), true);
                    break;
                case "type":
                    var field = (Entry)find(arg(1));
                    focus(field, true);
                    // The whole text is set at once between gaining and losing focus, so Focused,
                    // one TextChanged and Unfocused fire, where a keyboard raises TextChanged for
                    // each keystroke.
                    field.Text = words.Length > 2 ? words[2] : "";
                    focus(field, false);
                    break;
                case "pick":
                    var picker = (Picker)find(arg(1));
                    picker.SelectedIndex = int.TryParse(arg(2), out int index) ? index : picker.Items.IndexOf(arg(2));
                    break;
                case "scan":
                    using (var bitmap = SKBitmap.Decode(arg(1)).Copy(SKColorType.Rgba8888))
                        elements(top()).OfType<ZXingScannerView>().Single().ScanFrame(bitmap.Bytes, bitmap.Width, bitmap.Height);
                    break;
                case "answer":
                    answer(command.Substring(7).Trim());
                    break;
                case "back":
                    back();
                    break;
                case "save":
                    var canvas = (SKCanvasView)find(arg(1));
                    File.WriteAllBytes(arg(2), canvas.Snapshot.Encode(SKEncodedImageFormat.Png, 100).ToArray());
                    break;
                case "wait":
                    waitUntil = DateTime.Now.AddSeconds(double.Parse(arg(1), System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "quit":
                    services.Quit = true;
                    break;
                default:
                    Console.WriteLine("commands: show, tap NAME [ROW], focus NAME, type NAME TEXT, pick NAME ITEM, scan FILE.png, answer BUTTON, back, save NAME FILE.png, wait SECONDS, quit");
                    break;
            }
        }

        static void tap(VisualElement element, int row)
        {
            if (!enabled(element))
            {
                Console.WriteLine("disabled");
                return;
            }
            switch (element)
            {
                case Button button:
                    ((IButtonController)button).SendPressed();
                    ((IButtonController)button).SendReleased();
                    ((IButtonController)button).SendClicked();
                    break;
                case ListView list:
                    list.NotifyRowTapped(row, list.TemplatedItems[row]);
                    break;
                case SKCanvasView canvas:
                    // A canvas is touched only at its centre; the release is queued so that the
                    // work the press starts runs first.
                    var centre = new SKPoint((float)canvas.Width / 2, (float)canvas.Height / 2);
                    canvas.SendTouch(SKTouchAction.Pressed, centre);
                    queue.Work.Add(() => canvas.SendTouch(SKTouchAction.Released, centre));
                    break;
            }
        }

        static void answer(string button)
        {
            switch (dialogs.FirstOrDefault())
            {
                case AlertArguments alert:
                    dialogs.Remove(alert);
                    // Any answer except the Cancel text, compared without case, accepts the alert,
                    // even a word that is on no button, where a phone offers only its buttons.
                    alert.SetResult(!string.Equals(button, alert.Cancel, StringComparison.OrdinalIgnoreCase));
                    break;
                case ActionSheetArguments sheet:
                    dialogs.Remove(sheet);
                    // An action sheet gets the text as typed, whether or not it is one of its
                    // buttons.
                    sheet.SetResult(button);
                    break;
                default:
                    Console.WriteLine("no alert to answer");
                    break;
            }
        }

        /// <summary>
        /// The page's own handling first; else, as Android does, the top popup or modal page is
        /// closed, and at the root the app quits.
        /// </summary>
        static void back()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync();
            else if (top().SendBackButtonPressed())
                return;
            else if (app.NavigationProxy.ModalStack.Count > 0)
                app.MainPage.Navigation.PopModalAsync();
            else
                services.Quit = true;
        }
    }
}
