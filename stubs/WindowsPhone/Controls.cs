// Stand-in of the Silverlight controls, shapes, brushes and storyboards that the app's XAML and code
// use (DESIGN 3.4): plain objects holding their values, with no drawing or layout engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        object _content;

        public object Content
        {
            get { return _content; }
            set { _content = value; AddChild(value as FrameworkElement); }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { if (_content is FrameworkElement e) yield return e; }
        }
    }

    public class UserControl : ContentControl
    {
        public Thickness Padding { get; set; }
    }

    public class Page : UserControl
    {
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>
        /// Nothing here checks IsEnabled before raising Click, whereas a disabled Silverlight
        /// button raises no Click.
        /// </summary>
        internal void RaiseClick() { Click?.Invoke(this, new RoutedEventArgs()); }
    }

    public class HyperlinkButton : Button
    {
    }

    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// Text starts as null here, whereas a Silverlight TextBlock starts with an empty string.
        /// </summary>
        public string Text { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
    }

    public class PasswordBox : Control
    {
        public string Password { get; set; } = "";
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class ElementCollection : List<FrameworkElement>
    {
        readonly FrameworkElement _owner;
        internal ElementCollection(FrameworkElement owner) { _owner = owner; }
        public new void Add(FrameworkElement child) { base.Add(child); _owner.AddChild(child); }
    }

    public class Panel : FrameworkElement, IAddChild
    {
        public Panel() { Children = new ElementCollection(this); }
        public ElementCollection Children { get; private set; }
        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Children; } }
        void IAddChild.AddChild(object child) { Children.Add((FrameworkElement)child); }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class DataTemplate
    {
        internal XElement Xml;
        internal XamlLoader.Context Context;

        internal FrameworkElement Owner;

        internal FrameworkElement Build()
        {
            return (FrameworkElement)XamlLoader.Build(Context, Xml.Elements().First(), Owner);
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    // One container per item of ItemsSource, built from ItemTemplate with the item as its data
    // context (no template: a TextBlock with the item's text); follows collection changes.
    public class ItemsControl : Control
    {
        IEnumerable _source;
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();
        internal List<object> ItemList = new List<object>();

        DataTemplate _template;

        public DataTemplate ItemTemplate
        {
            get { return _template; }
            set { _template = value; Rebuild(); }
        }

        public IEnumerable ItemsSource
        {
            get { return _source; }
            set
            {
                if (_source is INotifyCollectionChanged old) old.CollectionChanged -= OnCollectionChanged;
                _source = value;
                if (_source is INotifyCollectionChanged n) n.CollectionChanged += OnCollectionChanged;
                Rebuild();
            }
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { Rebuild(); }

        void Rebuild()
        {
            ItemList = _source == null ? new List<object>() : _source.Cast<object>().ToList();
            Containers.Clear();
            foreach (var item in ItemList)
            {
                var container = ItemTemplate != null ? ItemTemplate.Build() : new TextBlock { Text = item?.ToString() };
                container.DataContext = item;
                AddChild(container);
                Containers.Add(container);
                if (ActualWidth > 0) container.Arrange(ActualWidth, ActualHeight);
            }
            if (SelectedItem != null && !ItemList.Contains(SelectedItem)) SelectedItem = null;
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren { get { return Containers; } }

        /// <summary>
        /// Setting SelectedItem directly raises no SelectionChanged here, since only the
        /// SelectedIndex setter raises it, whereas setting SelectedItem on a Silverlight ListBox
        /// raises SelectionChanged.
        /// </summary>
        public object SelectedItem { get; set; }

        public int SelectedIndex
        {
            get { return ItemList.IndexOf(SelectedItem); }
            set
            {
                var old = SelectedItem;
                var item = value >= 0 && value < ItemList.Count ? ItemList[value] : null;
                if (Equals(old, item)) return;
                SelectedItem = item;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                    old == null ? new object[0] : new[] { old }, item == null ? new object[0] : new[] { item }));
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }

    public class ListBox : ItemsControl
    {
    }
}

namespace System.Windows.Media
{
    public class Brush : DependencyObject
    {
    }

    public class VideoBrush : Brush
    {
        internal object Source;
        /// <summary>
        /// The source is only kept, and no video is shown.
        /// </summary>
        public void SetSource(object source) { Source = source; }
    }

    public class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        internal string TargetName, TargetProperty;
    }

    public class DoubleAnimation : Timeline
    {
        public double? To { get; set; }
    }

    // Begin() sets each animation's To on its target at once: no timing.
    public class Storyboard : Timeline, IAddChild
    {
        internal FrameworkElement Scope;
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTargetName(Timeline element, string name) { element.TargetName = name; }
        public static void SetTargetProperty(Timeline element, string path) { element.TargetProperty = path; }
        void IAddChild.AddChild(object child) { Children.Add((Timeline)child); }

        public void Begin()
        {
            foreach (var a in Children.OfType<DoubleAnimation>())
            {
                var target = Scope.FindName(a.TargetName);
                // TargetProperty is looked up as a plain property name, so a parenthesised path
                // such as (UIElement.Opacity), which Silverlight accepts, finds no property here.
                if (a.To.HasValue) target.GetType().GetProperty(a.TargetProperty).SetValue(target, a.To.Value);
            }
        }
    }
}
