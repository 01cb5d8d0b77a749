// Stand-in of the AvalonDock docking library (see README): the layout model - a tree of panels,
// panes, documents and anchorables - with only what the Generators app uses.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Controls")]

namespace Xceed.Wpf.AvalonDock.Layout
{
    public interface ILayoutElement
    {
        ILayoutElement Parent { get; }
        IEnumerable<ILayoutElement> ChildElements { get; }
    }

    /// <summary>
    /// These elements raise no PropertyChanged, unlike the library's layout elements, which
    /// implement INotifyPropertyChanged. Here only changes to Children, RootPanel, Title or
    /// auto-hide reach the manager, through LayoutChanged.
    /// </summary>
    public abstract class LayoutElement : ILayoutElement
    {
        public ILayoutElement Parent { get; internal set; }
        public virtual IEnumerable<ILayoutElement> ChildElements => Enumerable.Empty<ILayoutElement>();

        /// <summary>
        /// The root this element belongs to; it tells its manager to show the change.
        /// </summary>
        internal LayoutRoot Root => this as LayoutRoot ?? (Parent as LayoutElement)?.Root;
        internal void Changed() { Root?.RaiseChanged(); }
    }

    /// <summary>
    /// Element holding children; adding or removing one updates the view.
    /// </summary>
    public abstract class LayoutGroup<T> : LayoutElement where T : LayoutElement
    {
        protected LayoutGroup()
        {
            Children.CollectionChanged += (s, e) =>
            {
                foreach (var child in Children)
                    child.Parent = this;
                Changed();
            };
        }

        public ObservableCollection<T> Children { get; } = new ObservableCollection<T>();
        public override IEnumerable<ILayoutElement> ChildElements => Children;
    }

    [ContentProperty("RootPanel")]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _rootPanel;
        internal event System.EventHandler LayoutChanged;

        public LayoutPanel RootPanel
        {
            get { return _rootPanel; }
            set
            {
                _rootPanel = value;
                _rootPanel.Parent = this;
                Changed();
            }
        }

        public LayoutContent LastFocusedDocument { get; internal set; }
        internal DockingManager Manager { get; set; }
        public override IEnumerable<ILayoutElement> ChildElements => _rootPanel == null ? Enumerable.Empty<ILayoutElement>() : new ILayoutElement[] { _rootPanel };
        internal void RaiseChanged() { LayoutChanged?.Invoke(this, System.EventArgs.Empty); }
    }

    [ContentProperty("Children")]
    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
        public Orientation Orientation { get; set; }
    }

    [ContentProperty("Children")]
    public class LayoutDocumentPane : LayoutGroup<LayoutDocument>
    {
    }

    [ContentProperty("Children")]
    public class LayoutAnchorablePaneGroup : LayoutGroup<LayoutAnchorablePane>
    {
        public LayoutAnchorablePaneGroup() { }
        public LayoutAnchorablePaneGroup(LayoutAnchorablePane pane) { Children.Add(pane); }
        public Orientation Orientation { get; set; }
        public GridLength DockWidth { get; set; } = new GridLength(200);
    }

    [ContentProperty("Children")]
    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
    {
        public LayoutAnchorablePane() { }
        public LayoutAnchorablePane(LayoutAnchorable anchorable) { Children.Add(anchorable); }
        public double FloatingLeft { get; set; }
        public double FloatingTop { get; set; }
        public double FloatingWidth { get; set; }
        public double FloatingHeight { get; set; }
    }

    [ContentProperty("Content")]
    public abstract class LayoutContent : LayoutElement
    {
        private string _title;
        private bool _isActive;

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                Changed();
            }
        }

        public object Content { get; set; }
        public bool CanClose { get; set; } = true;
        public bool IsSelected { get; set; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                if (value)
                    Root?.Manager?.Activate(this);
            }
        }

        public double FloatingLeft { get; set; }
        public double FloatingTop { get; set; }
        public double FloatingWidth { get; set; }
        public double FloatingHeight { get; set; }
        public int PreviousContainerIndex { get; set; } = -1;
    }

    public class LayoutDocument : LayoutContent
    {
    }

    /// <summary>
    /// Tool window; hidden, it leaves its pane and keeps the place to return to.
    /// </summary>
    public class LayoutAnchorable : LayoutContent
    {
        private LayoutAnchorablePane _previousContainer;

        public bool IsHidden => Parent == null && _previousContainer != null;
        public bool IsAutoHidden { get; private set; }
        public bool IsVisible => Parent != null && !IsAutoHidden;

        /// <summary>
        /// Here Hide only detaches the anchorable and remembers its pane. The library moves it into
        /// the root's Hidden collection instead, whereas here a hidden anchorable is no longer
        /// among the layout's descendants.
        /// </summary>
        public void Hide()
        {
            var pane = Parent as LayoutAnchorablePane;
            if (pane == null)
                return;
            _previousContainer = pane;
            PreviousContainerIndex = pane.Children.IndexOf(this);
            pane.Children.Remove(this);
            Parent = null;
        }

        public void Show()
        {
            if (_previousContainer != null && Parent == null)
                _previousContainer.Children.Insert(System.Math.Min(System.Math.Max(PreviousContainerIndex, 0), _previousContainer.Children.Count), this);
            _previousContainer = null;
            IsAutoHidden = false;
        }

        public void Dock() { IsAutoHidden = false; }

        /// <summary>
        /// Floating windows are not kept apart here: the anchorable is shown in its pane.
        /// </summary>
        public void Float() { Show(); }

        /// <summary>
        /// Only a flag flips here; the library moves the anchorable to a side anchor group and
        /// back.
        /// </summary>
        public void ToggleAutoHide()
        {
            IsAutoHidden = !IsAutoHidden;
            Changed();
        }
    }

    public static class Extensions
    {
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            foreach (var child in element.ChildElements)
            {
                yield return child;
                foreach (var descendent in child.Descendents())
                    yield return descendent;
            }
        }

        public static T FindParent<T>(this ILayoutElement element)
        {
            for (var parent = element.Parent; parent != null; parent = parent.Parent)
                if (parent is T)
                    return (T)parent;
            return default(T);
        }
    }
}
