// Stand-in for the phone's screen and touch: the console. Prints what the phone shows and runs what
// a person types, line by line, on the UI thread between queued work (DESIGN 3.7).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneStandIn
{
    public static class Screen
    {
        static readonly object _lock = new object();
        static BlockingCollection<string> _input = new BlockingCollection<string>();
        internal static readonly List<string> Log = new List<string>();
        internal static bool Echo;
        internal static int AskTimeout = Timeout.Infinite; // a test's prompts get no answer after this

        static PhoneApplicationFrame Frame { get { return (PhoneApplicationFrame)Application.Current.GetType().GetProperty("RootFrame").GetValue(Application.Current); } }

        // One line printed as it happens (page arrivals, messages, task launches, prompts).
        public static void Print(string line)
        {
            lock (_lock) { Console.WriteLine(line); Log.Add(line); }
        }

        // A prompt answered by the next input line; null at the end of input.
        public static string Ask(string prompt)
        {
            Print(prompt);
            string line;
            try { if (!_input.TryTake(out line, AskTimeout)) return null; }
            catch (InvalidOperationException) { return null; }
            if (Echo) Print("> " + line);
            return line;
        }

        // Queues work on the UI thread.
        public static void Post(Action action)
        {
            Dispatcher.Current.BeginInvoke(action);
        }

        // Lines a person (or a test) types, in order.
        internal static void Type(params string[] lines)
        {
            foreach (var line in lines) _input.Add(line);
        }

        // The start: launches the app, goes to its first page and runs the screen until the input ends.
        public static int Run(string firstPage, TextReader input)
        {
            Echo = Console.IsInputRedirected;
            new Thread(() => { string line; while ((line = input.ReadLine()) != null) _input.Add(line); _input.CompleteAdding(); }) { IsBackground = true }.Start();
            try
            {
                PhoneApplicationService.Current.Launch();
                Frame.Navigate(new Uri("/" + firstPage, UriKind.Relative));
                while (!Frame.Closed)
                {
                    Dispatcher.Current.RunUntilIdle();
                    if (_input.TryTake(out var line, 10))
                    {
                        if (Echo) Print("> " + line);
                        Execute(line);
                    }
                    else if (_input.IsCompleted) break;
                    else Dispatcher.Current.RunOne(10);
                }
                if (!Frame.Closed) PhoneApplicationService.Current.Close();
                return 0;
            }
            catch (Exception e)
            {
                Print("unhandled: " + (e.InnerException ?? e));
                return 1;
            }
        }

        // Runs one command as a person does it on the phone, then the work it queued.
        internal static void Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string Rest(int from) { return string.Join(" ", line.Trim().Split(new[] { ' ' }, from + 1, StringSplitOptions.RemoveEmptyEntries).Skip(from)); }
            var page = Frame.CurrentPage;
            switch (words[0])
            {
                case "show": Show(page); break;
                case "tap":
                    if (words.Length > 2) TapItem(Find(page, words[1]) as ItemsControl, int.Parse(words[2]));
                    else Tap(Find(page, words[1]));
                    break;
                case "hold": Hold(Find(page, words[1]) as ItemsControl, int.Parse(words[2]), Rest(3)); break;
                case "type":
                    var box = Find(page, words[1]);
                    if (box is TextBox t) t.Text = Rest(2);
                    else if (box is PasswordBox p) p.Password = Rest(2);
                    else Print("no text box " + words[1]);
                    break;
                case "appbar": AppBar(page, Rest(1)); break;
                case "back": Frame.BackKey(); break;
                case "deactivate": PhoneApplicationService.Current.Deactivate(); break;
                case "activate": PhoneApplicationService.Current.Activate(); break;
                case "wait": Dispatcher.Current.RunFor(int.Parse(words[1])); break;
                case "snap":
                    var e = Find(page, words[1]);
                    var image = e as Image ?? e?.Descendants().OfType<Image>().FirstOrDefault();
                    if (image?.Source == null) Print("no picture in " + words[1]);
                    else { Pictures.SavePng(image.Source, Rest(2)); Print("snap: " + Rest(2)); }
                    break;
                default: Print("unknown command: " + words[0]); break;
            }
            Dispatcher.Current.RunUntilIdle();
        }

        static FrameworkElement Find(FrameworkElement page, string name)
        {
            var found = page?.Descendants().FirstOrDefault(e => e.Name == name);
            if (found == null) Print("no element " + name);
            return found;
        }

        // Hidden (Opacity 0 or Collapsed), or not taking taps, here or above.
        static bool Hidden(FrameworkElement e)
        {
            for (; e != null; e = e.Parent) if (e.Opacity == 0 || e.Visibility == Visibility.Collapsed) return true;
            return false;
        }

        static bool Touchable(FrameworkElement e)
        {
            for (var a = e; a != null; a = a.Parent) if (!a.IsHitTestVisible || (a is Control c && !c.IsEnabled)) return false;
            return !Hidden(e);
        }

        static void Tap(FrameworkElement e)
        {
            if (e == null) return;
            if (!Touchable(e)) Print("not tappable: " + e.Name);
            else if (e is Button b) b.RaiseClick();
            else if (!e.RaiseTap()) Print("nothing happens");
        }

        static void TapItem(ItemsControl items, int index)
        {
            if (items == null) return;
            if (index < 0 || index >= items.Containers.Count || !Touchable(items.Containers[index])) { Print("no item " + index); return; }
            items.SelectedIndex = index;
            items.RaiseTap();
        }

        static void Hold(ItemsControl items, int index, string header)
        {
            if (items == null) return;
            var container = index >= 0 && index < items.Containers.Count ? items.Containers[index] : null;
            var menu = container == null ? null : new[] { container }.Concat(container.Descendants())
                .Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
            var item = menu?.Items.FirstOrDefault(i => Equals(i.Header, header));
            if (item == null) Print("no menu entry " + header);
            else item.RaiseClick();
        }

        static void AppBar(PhoneApplicationPage page, string text)
        {
            var bar = page?.ApplicationBar;
            var button = bar?.Buttons.FirstOrDefault(b => b.Text == text);
            var item = bar?.MenuItems.FirstOrDefault(m => m.Text == text);
            if (button != null) button.RaiseClick();
            else if (item != null) item.RaiseClick();
            else Print("no app bar entry " + text);
        }

        // What a person sees: the page, its elements in tree order, the app bar.
        static void Show(PhoneApplicationPage page)
        {
            Print("page: " + Frame.CurrentSource?.OriginalString);
            if (page == null) return;
            foreach (var e in page.Descendants().Where(e => !Inside<ItemsControl>(e.Parent, page) && !Inside<UserControl>(e.Parent, page)))
            {
                var text = Describe(e);
                if (e.Name == null && text == null) continue;
                var line = "  " + (e.Name ?? "-") + " " + e.GetType().Name + (text == null ? "" : " " + text);
                if (e is Control c && !c.IsEnabled) line += " (disabled)";
                if (Hidden(e)) line += " (hidden)";
                Print(line);
                if (e is ItemsControl items)
                    for (int i = 0; i < items.Containers.Count; i++)
                        Print("    [" + i + "] " + string.Join(" ", new[] { items.Containers[i] }.Concat(items.Containers[i].Descendants()).Select(Describe).Where(d => d != null)));
            }
            var bar = page.ApplicationBar;
            if (bar == null) return;
            Print("  app bar: " + string.Join(" | ", bar.Buttons.Select(b => b.Text)));
            Print("  menu: " + string.Join(" | ", bar.MenuItems.Select(m => m.Text)));
        }

        // Inside an element of that kind (a nested user control, an item) below the page.
        static bool Inside<T>(FrameworkElement e, FrameworkElement page)
        {
            for (; e != null && e != page; e = e.Parent) if (e is T) return true;
            return false;
        }

        static string Describe(FrameworkElement e)
        {
            switch (e)
            {
                case UserControl u: return u.Descendants().OfType<Image>().Select(Describe).FirstOrDefault();
                case TextBlock t: return t.Text == null ? null : "\"" + t.Text + "\"";
                case TextBox t: return "\"" + t.Text + "\"";
                case PasswordBox p: return "\"" + new string('*', p.Password.Length) + "\"";
                case ContentControl c when c.Content is string s: return "\"" + s + "\"";
                case Image i: return i.Source == null ? "[no picture]" : "[" + Pictures.Describe(i.Source) + "]";
                case PerformanceProgressBar p: return p.IsIndeterminate ? "(working)" : null;
                default: return null;
            }
        }
    }
}
