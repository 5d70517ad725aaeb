// Stand-in for the phone's screen and touch: a text host that runs the app on one UI thread, prints what a person would see
// and turns typed commands into taps.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class TextHost
    {
        static BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly ConcurrentQueue<TaskCompletionSource<bool>> alerts = new ConcurrentQueue<TaskCompletionSource<bool>>();
        static Application app;

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => TextHost.Post(() => d(state));
        }

        // Runs the app made by start until the input ends or says quit.
        public static void Run(Func<Application> start)
        {
            var previous = SynchronizationContext.Current;
            queue = new BlockingCollection<Action>();
            alerts.Clear();
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            try
            {
                Post(() =>
                {
                    app = start();
                    app.SendStart();
                });
                Settle();
                string line;
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
                {
                    Post(() => Execute(line.Trim()));
                    Settle();
                }
                // Closing the app: the page on screen disappears.
                Post(() => app.MainPage.SendDisappearing());
                Settle();
            }
            finally
            {
                queue.CompleteAdding();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static void Post(Action action)
        {
            try
            {
                queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        // The exception is printed and the host goes on, whereas on a phone an
                        // unhandled exception on the UI thread ends the app.
                        Console.WriteLine($"[exception] {ex.GetType().Name}: {ex.Message}");
                    }
                });
            }
            catch (InvalidOperationException)
            {
                // The app has closed.
            }
        }

        // Runs the UI thread's work until it has been idle for a moment.
        static void Settle()
        {
            var end = DateTime.UtcNow.AddSeconds(1);
            while (DateTime.UtcNow < end && queue.TryTake(out var action, 50))
                action();
        }

        static void Wait(double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            for (TimeSpan left; (left = end - DateTime.UtcNow) > TimeSpan.Zero;)
            {
                if (queue.TryTake(out var action, left))
                    action();
            }
        }

        internal static Task<bool> Alert(string title, string message, string accept, string cancel)
        {
            var answer = new TaskCompletionSource<bool>();
            alerts.Enqueue(answer);
            Console.WriteLine($"[alert] {title}: {message} {(accept == null ? "" : $"[{accept}] ")}[{cancel}]");
            return answer.Task;
        }

        static Page Top => ((NavigationPage)app.MainPage).CurrentPage;

        static void Execute(string line)
        {
            var words = line.Split(' ', 2);
            var rest = words.Length > 1 ? words[1] : "";
            var last = rest.LastIndexOf(' ');
            try
            {
                switch (words[0])
                {
                    case "show":
                        Show();
                        break;
                    case "tap":
                        var target = Find(rest);
                        if (target is VisualElement visual && !visual.IsEnabled || target is Cell cell && !cell.IsEnabled)
                            throw new InvalidOperationException($"{rest} is disabled");
                        target.Tap();
                        break;
                    case "set":
                        Find(rest.Split(' ')[0]).Input(rest.Contains(' ') ? rest.Substring(rest.IndexOf(' ') + 1) : "");
                        break;
                    case "select":
                        ((ListView)Find(rest.Substring(0, last))).Select(int.Parse(rest.Substring(last + 1)));
                        break;
                    case "alert":
                        if (!alerts.TryDequeue(out var alert))
                            throw new InvalidOperationException("no alert on screen");
                        alert.SetResult(rest == "accept");
                        break;
                    case "back":
                        Top.Navigation.PopAsync();
                        break;
                    case "wait":
                        Wait(double.Parse(rest, CultureInfo.InvariantCulture));
                        break;
                    case "":
                        break;
                    default:
                        throw new InvalidOperationException("commands: show, tap, set, select, alert, back, wait, quit");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is ArgumentException)
            {
                Console.WriteLine($"[host] {ex.Message}");
            }
        }

        static Element Find(string target) =>
            Visible(Top).FirstOrDefault(e => e.Name == target || e.Caption == target || e.GetType().Name == target)
            ?? throw new InvalidOperationException($"nothing called {target} on screen");

        static System.Collections.Generic.IEnumerable<Element> Visible(Element element) =>
            element.Shown.Where(e => !(e is VisualElement v) || v.IsVisible).SelectMany(e => new[] { e }.Concat(Visible(e)));

        static void Show()
        {
            var page = Top;
            var background = page.Background is LinearGradientBrush gradient
                ? string.Join(" to ", gradient.GradientStops.Select(s => s.Color.ToHex()))
                : page.BackgroundColor.ToHex();
            Console.WriteLine($"== {page.GetType().Name} \"{page.Title}\" background {background} ==");
            Print(page, 1);
        }

        static void Print(Element element, int depth)
        {
            var index = 0;
            foreach (var kid in element.Shown.Where(e => !(e is VisualElement v) || v.IsVisible))
            {
                var line = element is ListView ? $"#{index++}" : kid.Show();
                if (line != null)
                {
                    var disabled = kid is VisualElement visual && !visual.IsEnabled || kid is Cell cell && !cell.IsEnabled;
                    Console.WriteLine($"{new string(' ', depth * 2)}{(kid.Name == null ? "" : kid.Name + ": ")}{line}{(disabled ? " (disabled)" : "")}");
                }
                Print(kid, line == null ? depth : depth + 1);
            }
        }
    }
}
