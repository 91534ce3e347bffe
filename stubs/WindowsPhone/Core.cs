// Stand-in of the Silverlight core the app uses: the UI thread's dispatcher, Application,
// dependency properties, FrameworkElement with data context, names, size, and one-way bindings
// (DESIGN 3.3, 3.4).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Data;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;

namespace System.Windows.Threading
{
    // One queue of work for the one UI thread; whoever runs it is that thread.
    public class Dispatcher
    {
        internal static readonly Dispatcher Current = new Dispatcher();
        readonly Queue<Action> _queue = new Queue<Action>();

        /// <summary>
        /// Returns nothing, whereas Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (_queue) { _queue.Enqueue(a); Monitor.PulseAll(_queue); }
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            BeginInvoke(() => d.DynamicInvoke(args));
        }

        // Runs one queued item, waiting up to timeout for one to come; false if none came.
        internal bool RunOne(int timeout)
        {
            Action a;
            lock (_queue)
            {
                if (_queue.Count == 0 && (timeout == 0 || !Monitor.Wait(_queue, timeout) || _queue.Count == 0)) return false;
                a = _queue.Dequeue();
            }
            try { a(); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                var args = new ApplicationUnhandledExceptionEventArgs(e);
                Application.Current?.RaiseUnhandled(args);
                if (!args.Handled) throw new InvalidOperationException("Unhandled exception in queued work", e);
            }
            return true;
        }

        internal void RunUntilIdle()
        {
            while (RunOne(0)) { }
        }

        // Runs queued work for the given time.
        internal void RunFor(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            for (int left; (left = (int)(end - DateTime.UtcNow).TotalMilliseconds) > 0;) RunOne(left);
            RunUntilIdle();
        }

        // Runs queued work until the condition holds or the time is out.
        internal bool RunUntil(Func<bool> condition, int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            RunUntilIdle();
            while (!condition())
            {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return false;
                RunOne(Math.Min(left, 50));
            }
            RunUntilIdle();
            return true;
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; internal set; }
    }
}

namespace System.Windows
{
    public struct Size
    {
        /// <summary>
        /// Negative sizes are not checked here, whereas the Silverlight Size constructor rejects
        /// them with ArgumentException.
        /// </summary>
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public override string ToString() { return Width + "," + Height; }
    }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
    }

    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception e) { ExceptionObject = e; }
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public SilverlightHost Host { get; } = new SilverlightHost();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void RaiseUnhandled(ApplicationUnhandledExceptionEventArgs e)
        {
            UnhandledException?.Invoke(this, e);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            using (var stream = OpenResource(resourceLocator.OriginalString))
                Markup.XamlLoader.Load(component, stream);
        }

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var stream = OpenResource(uriResource.OriginalString);
            return stream == null ? null : new StreamResourceInfo { Stream = stream };
        }

        // "/Assembly;component/name" or "/name" (the app's own assembly): an embedded resource.
        internal static Stream OpenResource(string path)
        {
            var assembly = Current.GetType().Assembly;
            path = path.TrimStart('/');
            int sep = path.IndexOf(";component/", StringComparison.Ordinal);
            if (sep >= 0)
            {
                var name = path.Substring(0, sep);
                assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == name);
                path = path.Substring(sep + 11);
            }
            return assembly.GetManifestResourceStream(path);
        }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { Callback = propertyChangedCallback; }
        internal PropertyChangedCallback Callback { get; private set; }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public object OldValue { get; internal set; }
        public object NewValue { get; internal set; }
    }

    public class DependencyProperty
    {
        internal PropertyMetadata Metadata;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            // The name, property type and owner type are ignored and only the metadata is kept, so
            // SetValue checks no type, whereas Silverlight throws ArgumentException for a value of
            // the wrong type.
            return new DependencyProperty { Metadata = typeMetadata };
        }
    }

    /// <summary>
    /// There is no thread check, so values can be read and set from any thread, whereas Silverlight
    /// throws UnauthorizedAccessException when they are accessed off the UI thread.
    /// </summary>
    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher { get { return Dispatcher.Current; } }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            _values.TryGetValue(dp, out value);
            return value;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            _values[dp] = value;
            if (!Equals(old, value) && dp.Metadata?.Callback != null)
                dp.Metadata.Callback(this, new DependencyPropertyChangedEventArgs { OldValue = old, NewValue = value });
        }
    }

    public class UIElement : DependencyObject
    {
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class FrameworkElement : UIElement
    {
        object _dataContext;
        bool _hasDataContext;
        internal Dictionary<string, object> NameScope;
        internal readonly List<BindingExpression> Bindings = new List<BindingExpression>();

        public string Name { get; set; }
        public FrameworkElement Parent { get; internal set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public double Opacity { get; set; } = 1;
        public Visibility Visibility { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double ActualWidth { get; private set; }
        public double ActualHeight { get; private set; }
        public event EventHandler<SizeChangedEventArgs> SizeChanged;
        public event EventHandler<GestureEventArgs> Tap;

        public object DataContext
        {
            get { return _hasDataContext ? _dataContext : Parent?.DataContext; }
            set { _dataContext = value; _hasDataContext = true; DataContextChanged(); }
        }

        // The elements inside this one, in tree order.
        internal virtual IEnumerable<FrameworkElement> LogicalChildren { get { yield break; } }

        internal void DataContextChanged()
        {
            foreach (var b in Bindings.ToList()) b.Update();
            foreach (var child in LogicalChildren.ToList())
                if (!child._hasDataContext) child.DataContextChanged();
        }

        internal void AddChild(FrameworkElement child)
        {
            if (child == null) return;
            child.Parent = this;
            if (!child._hasDataContext) child.DataContextChanged();
        }

        public object FindName(string name)
        {
            for (var e = this; e != null; e = e.Parent)
                if (e.NameScope != null)
                {
                    object found;
                    return e.NameScope.TryGetValue(name, out found) ? found : null;
                }
            return null;
        }

        internal object FindResource(object key)
        {
            for (var e = this; e != null; e = e.Parent)
                if (e.Resources.ContainsKey(key)) return e.Resources[key];
            return Application.Current.Resources.TryGetValue(key, out var value) ? value : null;
        }

        // Gives the element and everything inside it their size: their own, else their parent's.
        internal void Arrange(double width, double height)
        {
            if (!double.IsNaN(Width)) width = Width;
            if (!double.IsNaN(Height)) height = Height;
            bool changed = width != ActualWidth || height != ActualHeight;
            ActualWidth = width;
            ActualHeight = height;
            foreach (var child in LogicalChildren.ToList()) child.Arrange(width, height);
            if (changed) SizeChanged?.Invoke(this, new SizeChangedEventArgs { NewSize = new Size(width, height) });
        }

        internal bool RaiseTap()
        {
            if (Tap == null) return false;
            Tap(this, new GestureEventArgs());
            return true;
        }

        internal IEnumerable<FrameworkElement> Descendants()
        {
            foreach (var child in LogicalChildren.ToList())
            {
                yield return child;
                foreach (var d in child.Descendants()) yield return d;
            }
        }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
    }

    public class Binding
    {
        /// <summary>
        /// This Binding has no Mode, so every binding is one-way and a TextBox edit never reaches
        /// the source, as it would through a Silverlight TwoWay binding.
        /// </summary>
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object Source { get; set; }
    }

    // A one-way binding of one target property: re-evaluated when the data context changes and when
    // an object on the path raises PropertyChanged.
    internal class BindingExpression
    {
        readonly FrameworkElement _element;
        readonly object _target;
        readonly PropertyInfo _property;
        readonly Binding _binding;
        readonly List<KeyValuePair<INotifyPropertyChanged, string>> _watched = new List<KeyValuePair<INotifyPropertyChanged, string>>();

        internal BindingExpression(FrameworkElement element, object target, PropertyInfo property, Binding binding)
        {
            _element = element;
            _target = target;
            _property = property;
            _binding = binding;
            element.Bindings.Add(this);
        }

        void OnChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || _watched.Any(w => w.Key == sender && w.Value == e.PropertyName)) Update();
        }

        internal void Update()
        {
            foreach (var w in _watched) w.Key.PropertyChanged -= OnChanged;
            _watched.Clear();
            object value = _binding.Source ?? _element.DataContext;
            foreach (var part in (_binding.Path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) break;
                if (value is INotifyPropertyChanged n) { n.PropertyChanged += OnChanged; _watched.Add(new KeyValuePair<INotifyPropertyChanged, string>(n, part)); }
                value = value.GetType().GetProperty(part)?.GetValue(value);
            }
            if (_binding.Converter != null)
                value = _binding.Converter.Convert(value, _property.PropertyType, null, System.Globalization.CultureInfo.CurrentCulture);
            // The converter always gets a null parameter and the current culture, because this
            // Binding has no ConverterParameter or ConverterCulture as Silverlight's has.
            _property.SetValue(_target, Markup.XamlLoader.ConvertTo(value, _property.PropertyType));
        }
    }
}
