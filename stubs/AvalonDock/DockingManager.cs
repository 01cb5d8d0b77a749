// Stand-in of the AvalonDock docking library (see README): the docking manager shows the documents
// of its layout as tabs and its anchorables beside them, tracks the active content and raises
// ActiveContentChanged and DocumentClosing. Floating and auto-hidden windows are not drawn apart.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    public class DocumentClosingEventArgs : CancelEventArgs
    {
        public DocumentClosingEventArgs(LayoutDocument document) { Document = document; }
        public LayoutDocument Document { get; }
    }

    [ContentProperty("Layout")]
    public class DockingManager : ContentControl
    {
        private readonly TabControl _documents = new TabControl();
        private readonly StackPanel _anchorables = new StackPanel();
        private readonly Dictionary<LayoutContent, LayoutItem> _items = new Dictionary<LayoutContent, LayoutItem>();
        private LayoutRoot _layout;
        private IEnumerable _documentsSource;
        private bool _refreshing;

        public DockingManager()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var side = new ScrollViewer { Content = _anchorables, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(side, 1);
            grid.Children.Add(_documents);
            grid.Children.Add(side);
            base.Content = grid;
            _documents.SelectionChanged += (s, e) =>
            {
                if (!_refreshing && e.Source == _documents)
                    Activate((_documents.SelectedItem as TabItem)?.Tag as LayoutContent);
            };
            Layout = new LayoutRoot { RootPanel = new LayoutPanel() };
        }

        public event EventHandler ActiveContentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public Style LayoutItemContainerStyle { get; set; }
        /// <summary>
        /// In this stub the value is only readable and changes only through Activate. In the
        /// library, ActiveContent is a settable dependency property that can be bound two-way.
        /// </summary>
        public object ActiveContent { get; private set; }

        public LayoutRoot Layout
        {
            get { return _layout; }
            set
            {
                if (_layout != null)
                    _layout.LayoutChanged -= OnLayoutChanged;
                _layout = value;
                _layout.Manager = this;
                _layout.LayoutChanged += OnLayoutChanged;
                SyncDocuments();
                Refresh();
            }
        }

        /// <summary>
        /// Each item is shown as a document of the first document pane.
        /// </summary>
        public IEnumerable DocumentsSource
        {
            get { return _documentsSource; }
            set
            {
                if (_documentsSource is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= OnDocumentsSourceChanged;
                _documentsSource = value;
                if (_documentsSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += OnDocumentsSourceChanged;
                SyncDocuments();
            }
        }

        private void OnDocumentsSourceChanged(object sender, NotifyCollectionChangedEventArgs e) { SyncDocuments(); }
        private void OnLayoutChanged(object sender, EventArgs e) { Refresh(); }

        private void SyncDocuments()
        {
            var pane = _layout?.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
            if (pane == null || _documentsSource == null)
                return;
            var items = _documentsSource.Cast<object>().ToList();
            foreach (var document in pane.Children.Where(d => !items.Contains(d.Content)).ToList())
                pane.Children.Remove(document);
            foreach (var item in items.Where(i => pane.Children.All(d => d.Content != i)).ToList())
                pane.Children.Add(new LayoutDocument { Content = item });
        }

        internal void Activate(LayoutContent content)
        {
            if (content is LayoutDocument)
            {
                _layout.LastFocusedDocument = content;
                foreach (var document in _layout.Descendents().OfType<LayoutDocument>())
                    document.IsSelected = document == content;
            }
            if (ActiveContent == content?.Content)
                return;
            ActiveContent = content?.Content;
            ActiveContentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Close(LayoutDocument document)
        {
            var args = new DocumentClosingEventArgs(document);
            DocumentClosing?.Invoke(this, args);
            if (args.Cancel)
                return;
            (document.Parent as LayoutDocumentPane)?.Children.Remove(document);
            (_documentsSource as IList)?.Remove(document.Content);
        }

        // the container of a content, made once; its title follows the item container style
        private LayoutItem ItemOf(LayoutContent content)
        {
            LayoutItem item;
            if (!_items.TryGetValue(content, out item))
            {
                item = new LayoutItem(content);
                _items[content] = item;
                item.Style = LayoutItemContainerStyle;
            }
            return item;
        }

        private static FrameworkElement TitleOf(LayoutItem item)
        {
            var text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = item });
            return text;
        }

        private void Refresh()
        {
            if (_refreshing)
                return;
            _refreshing = true;
            foreach (TabItem tab in _documents.Items)
                tab.Content = null;
            foreach (GroupBox box in _anchorables.Children)
                box.Content = null;
            _documents.Items.Clear();
            _anchorables.Children.Clear();
            foreach (var document in _layout.Descendents().OfType<LayoutDocument>())
            {
                var item = ItemOf(document);
                // Every document gets a close button here, and closing raises only
                // DocumentClosing. The library hides this button when CanClose is false and raises
                // DocumentClosed after the removal; this stub does neither.
                var close = new Button { Content = "x", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(2, 0, 2, 0) };
                close.Click += (s, e) => Close(document);
                var header = new StackPanel { Orientation = Orientation.Horizontal, Children = { TitleOf(item), close } };
                var tab = new TabItem { Header = header, Content = item, Tag = document };
                _documents.Items.Add(tab);
                if (document == _layout.LastFocusedDocument)
                    _documents.SelectedItem = tab;
            }
            // Auto-hidden anchorables are left out entirely here, whereas the library shows them
            // as tabs along a side of the window.
            foreach (var anchorable in _layout.Descendents().OfType<LayoutAnchorable>().Where(a => a.IsVisible))
            {
                var item = ItemOf(anchorable);
                var box = new GroupBox { Header = TitleOf(item), Content = item, Width = 300 };
                box.GotKeyboardFocus += (s, e) => Activate(anchorable);
                _anchorables.Children.Add(box);
            }
            _refreshing = false;
            if (_documents.SelectedItem == null && _documents.Items.Count > 0)
                _documents.SelectedIndex = 0;
            // the active document has left the layout: the selected one, or none, takes its place
            if (_layout.LastFocusedDocument != null && !_layout.Descendents().Contains(_layout.LastFocusedDocument))
            {
                _layout.LastFocusedDocument = null;
                Activate((_documents.SelectedItem as TabItem)?.Tag as LayoutContent);
            }
        }
    }
}

namespace Xceed.Wpf.AvalonDock.Controls
{
    /// <summary>
    /// Container of a layout content; Model is the content, and Title goes back to the layout.
    /// </summary>
    public class LayoutItem : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(LayoutItem),
            new PropertyMetadata(null, (d, e) => ((LayoutItem)d).LayoutElement.Title = (string)e.NewValue));

        internal LayoutItem(LayoutContent content)
        {
            LayoutElement = content;
            Model = content.Content;
            Content = content.Content;
            DataContext = this;
        }

        public LayoutContent LayoutElement { get; }
        public object Model { get; }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
    }
}
