// Stand-in of the phone's navigation, pages, application bar, application service, message box,
// task launchers, licence, the toolkit's controls and the cover flow (DESIGN 3.5, 3.6, 3.11, 3.12).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhoneStandIn;

namespace System.Windows
{
    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel }

    // A modal box: prints the caption and text and reads the answer (ok or cancel) from the screen.
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Screen.Print("message: " + caption + ": " + messageBoxText);
            if (button == MessageBoxButton.OK)
            {
                Screen.Ask("(ok)");
                return MessageBoxResult.OK;
            }
            return Screen.Ask("(ok/cancel)")?.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri, NavigationMode mode) { Uri = uri; NavigationMode = mode; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public class NavigationService
    {
        readonly PhoneApplicationFrame _frame;
        internal NavigationService(PhoneApplicationFrame frame) { _frame = frame; }
        public bool Navigate(Uri source) { return _frame.Navigate(source); }
        public void GoBack() { _frame.GoBack(); }
        public void RemoveBackEntry() { _frame.RemoveBackEntry(); }
    }
}

namespace Microsoft.Phone.Controls
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public enum SupportedPageOrientation { Portrait, Landscape }

    public enum PageOrientation { Portrait, LandscapeLeft }

    public class PhoneApplicationPage : Page
    {
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void BackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }
    }

    // Navigation runs through the dispatcher, after the caller returns, as on the phone.
    public class PhoneApplicationFrame : ContentControl
    {
        internal readonly List<KeyValuePair<PhoneApplicationPage, Uri>> BackStack = new List<KeyValuePair<PhoneApplicationPage, Uri>>();
        internal Uri CurrentSource;
        internal PhoneApplicationPage CurrentPage { get { return Content as PhoneApplicationPage; } }
        internal bool Closed;

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => DoNavigate(source));
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(DoGoBack);
        }

        public void RemoveBackEntry()
        {
            // Nothing is returned, whereas the phone's RemoveBackEntry returns the removed
            // JournalEntry.
            if (BackStack.Count > 0) BackStack.RemoveAt(BackStack.Count - 1);
        }

        void DoNavigate(Uri source)
        {
            var path = source.OriginalString.Split('?')[0];
            var stream = Application.OpenResource(path);
            if (stream == null)
            {
                Screen.Print("navigation failed: " + source);
                NavigationFailed?.Invoke(this, new NavigationFailedEventArgs { Uri = source });
                return;
            }
            string cls;
            using (stream) cls = (string)XDocument.Load(stream).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
            var page = (PhoneApplicationPage)Activator.CreateInstance(Application.Current.GetType().Assembly.GetType(cls), true);
            var old = CurrentPage;
            if (old != null)
            {
                old.NavigatedFrom(new NavigationEventArgs(source, NavigationMode.New));
                BackStack.Add(new KeyValuePair<PhoneApplicationPage, Uri>(old, CurrentSource));
            }
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext();
            var query = source.OriginalString.Contains('?') ? source.OriginalString.Substring(source.OriginalString.IndexOf('?') + 1) : "";
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                page.NavigationContext.QueryString[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] =
                    eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            Arrive(page, source, NavigationMode.New);
        }

        void DoGoBack()
        {
            var old = CurrentPage;
            // With an empty back stack this stub's GoBack closes the app, whereas the phone's
            // GoBack throws InvalidOperationException and only the Back key ends the app.
            if (BackStack.Count == 0)
            {
                Closed = true;
                PhoneApplicationService.Current.Close();
                return;
            }
            var entry = BackStack[BackStack.Count - 1];
            BackStack.RemoveAt(BackStack.Count - 1);
            old?.NavigatedFrom(new NavigationEventArgs(entry.Value, NavigationMode.Back));
            Arrive(entry.Key, entry.Value, NavigationMode.Back);
        }

        void Arrive(PhoneApplicationPage page, Uri source, NavigationMode mode)
        {
            CurrentSource = source;
            Content = page;
            bool landscape = page.SupportedOrientations == SupportedPageOrientation.Landscape;
            page.Arrange(landscape ? 800 : 480, landscape ? 480 : 800);
            Screen.Print("page: " + source.OriginalString.Split('?')[0]);
            var args = new NavigationEventArgs(source, mode);
            page.NavigatedTo(args);
            Navigated?.Invoke(this, args);
            // EndTransition is raised as soon as the page arrives, whereas the toolkit raises it
            // when the in-transition animation finishes.
            TransitionService.GetNavigationInTransition(page)?.RaiseEndTransition();
        }

        // The hardware Back key.
        internal void BackKey()
        {
            var args = new CancelEventArgs();
            CurrentPage?.BackKeyPress(args);
            if (!args.Cancel) GoBack();
        }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    public class PerformanceProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public class MenuItem : FrameworkElement
    {
        public object Header { get; set; }
        public event RoutedEventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this, new RoutedEventArgs()); }
    }

    public class ContextMenu : FrameworkElement, IAddChild
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        void IAddChild.AddChild(object child) { Items.Add((MenuItem)child); AddChild((MenuItem)child); }
    }

    // The menu's data context is its owner's.
    public static class ContextMenuService
    {
        static readonly ConditionalWeakTable<DependencyObject, ContextMenu> Menus = new ConditionalWeakTable<DependencyObject, ContextMenu>();

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            value.Parent = element as FrameworkElement;
            Menus.AddOrUpdate(element, value);
        }

        internal static ContextMenu GetContextMenu(DependencyObject element)
        {
            return Menus.TryGetValue(element, out var menu) ? menu : null;
        }
    }

    public class NavigationInTransition : DependencyObject
    {
        public event RoutedEventHandler EndTransition;
        internal void RaiseEndTransition() { EndTransition?.Invoke(this, new RoutedEventArgs()); }
    }

    public static class TransitionService
    {
        static readonly ConditionalWeakTable<UIElement, NavigationInTransition> Transitions = new ConditionalWeakTable<UIElement, NavigationInTransition>();

        public static void SetNavigationInTransition(UIElement element, NavigationInTransition value)
        {
            Transitions.AddOrUpdate(element, value);
        }

        internal static NavigationInTransition GetNavigationInTransition(UIElement element)
        {
            return Transitions.TryGetValue(element, out var t) ? t : null;
        }
    }
}

namespace SStuff.FlowControls
{
    // The cover flow: an items control with a selected item and Tap.
    public class FlowItemsControl3D : ItemsControl
    {
    }
}

namespace Microsoft.Phone.Shell
{
    public class ApplicationBarIconButton
    {
        /// <summary>
        /// The icon is ignored and there is no IconUri, whereas the phone's button keeps it for
        /// drawing.
        /// </summary>
        public ApplicationBarIconButton(Uri iconUri) { }
        public string Text { get; set; }
        public event EventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public event EventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ApplicationBar
    {
        public List<ApplicationBarIconButton> Buttons { get; } = new List<ApplicationBarIconButton>();
        public List<ApplicationBarMenuItem> MenuItems { get; } = new List<ApplicationBarMenuItem>();
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; internal set; }
    }

    // The app's lifetime: the host raises Launching at start and Closing at the end, the screen
    // Deactivated and Activated; settings are saved at Closing and Deactivated.
    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void Launch() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        /// <summary>
        /// Activation always reports a preserved instance, so the phone's tombstoned case, where
        /// IsApplicationInstancePreserved is false, never occurs here.
        /// </summary>
        internal void Activate() { Activated?.Invoke(this, new ActivatedEventArgs { IsApplicationInstancePreserved = true }); }

        internal void Deactivate()
        {
            Deactivated?.Invoke(this, new DeactivatedEventArgs());
            System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
        }

        internal void Close()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
            System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
            Screen.Print("closed");
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class PhoneCallTask
    {
        public string PhoneNumber { get; set; }
        /// <summary>
        /// The launchers only print a line, whereas on the phone Show starts another app and
        /// deactivates this one.
        /// </summary>
        public void Show() { Screen.Print("task: phone call " + PhoneNumber); }
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public void Show() { Screen.Print("task: web browser " + Uri); }
    }

    public class BingMapsTask
    {
        public string SearchTerm { get; set; }
        public void Show() { Screen.Print("task: maps " + SearchTerm); }
    }

    public class MarketplaceReviewTask
    {
        public void Show() { Screen.Print("task: marketplace review"); }
    }

    public class MarketplaceDetailTask
    {
        public void Show() { Screen.Print("task: marketplace detail"); }
    }
}

namespace Microsoft.Phone.Marketplace
{
    // The store's licence: this app is always a trial here; only a test's own call may say otherwise.
    public class LicenseInformation
    {
        internal static bool Trial = true;
        public bool IsTrial() { return Trial; }
    }
}

namespace Microsoft.Xna.Framework
{
    // Files the app ships beside its assembly.
    public static class TitleContainer
    {
        public static Stream OpenStream(string name)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, name));
        }
    }
}

// Namespaces the app names in a using but takes nothing from (an empty namespace does not reach
// another assembly, so each holds one internal marker).
namespace System.Windows.Ink { internal class Unused { } }
namespace System.Windows.Media.Effects { internal class Unused { } }
namespace System.Device.Location { internal class Unused { } }
namespace Microsoft.Phone.Net.NetworkInformation { internal class Unused { } }
namespace Microsoft.Phone.Scheduler { internal class Unused { } }
namespace Microsoft.Xna.Framework.Media { internal class Unused { } }
