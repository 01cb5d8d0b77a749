// Stand-in of the AvalonEdit text editor (see README): a text box that edits its text, raises
// TextChanged, colors the text by its highlighting definition and runs its line transformers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register("SyntaxHighlighting",
            typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null, (d, e) => ((TextEditor)d).Render()));
        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register("ShowLineNumbers",
            typeof(bool), typeof(TextEditor), new PropertyMetadata(false, (d, e) => ((TextEditor)d).Render()));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly",
            typeof(bool), typeof(TextEditor), new PropertyMetadata(false, (d, e) => ((TextEditor)d)._box.IsReadOnly = (bool)e.NewValue));

        private readonly RichTextBox _box = new RichTextBox { AcceptsTab = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBlock _lineNumbers = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(2, 3, 6, 0) };
        private string _text = "";
        private bool _rendering;

        public TextEditor()
        {
            TextArea = new TextArea();
            TextArea.TextView.LineTransformers.CollectionChanged += (s, e) => Render();
            var panel = new DockPanel();
            DockPanel.SetDock(_lineNumbers, Dock.Left);
            panel.Children.Add(_lineNumbers);
            panel.Children.Add(_box);
            Content = panel;
            _box.TextChanged += (s, e) =>
            {
                if (_rendering)
                    return;
                _text = BoxText();
                Render();
                TextChanged?.Invoke(this, EventArgs.Empty);
            };
            Render();
        }

        public event EventHandler TextChanged;
        public TextArea TextArea { get; }

        public string Text
        {
            get { return _text; }
            set
            {
                // This stub turns CR LF into LF, so Text gives back LF line ends and a lone CR
                // stays inside its line. AvalonEdit keeps the text as it was set and also ends a
                // line at a lone CR.
                _text = (value ?? "").Replace("\r\n", "\n");
                Render();
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IHighlightingDefinition SyntaxHighlighting
        {
            get { return (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); }
            set { SetValue(SyntaxHighlightingProperty, value); }
        }

        public bool ShowLineNumbers
        {
            get { return (bool)GetValue(ShowLineNumbersProperty); }
            set { SetValue(ShowLineNumbersProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        private string BoxText()
        {
            return string.Join("\n", _box.Document.Blocks.OfType<Paragraph>().Select(p => new TextRange(p.ContentStart, p.ContentEnd).Text));
        }

        // rebuilds the document, line by line, keeping the caret's line and column
        private void Render()
        {
            if (_box == null)
                return;
            _rendering = true;
            var caret = _box.CaretPosition;
            var caretParagraph = caret.Paragraph;
            int caretLine = caretParagraph == null ? 0 : _box.Document.Blocks.ToList().IndexOf(caretParagraph);
            int caretColumn = caretParagraph == null ? 0 : new TextRange(caretParagraph.ContentStart, caret).Text.Length;

            var document = new FlowDocument { PagePadding = new Thickness(0), FontFamily = FontFamily };
            string[] lines = _text.Split('\n');
            int offset = 0;
            for (int n = 0; n < lines.Length; n++)
            {
                var line = new DocumentLine(n + 1, offset, lines[n].Length);
                var elements = Enumerable.Range(0, line.Length).Select(i => new VisualLineElement(i)).ToList();
                if (SyntaxHighlighting != null)
                    foreach (var rule in SyntaxHighlighting.Rules)
                        foreach (System.Text.RegularExpressions.Match match in rule.Key.Matches(lines[n]))
                            for (int i = match.Index; i < match.Index + match.Length; i++)
                                if (elements[i].TextRunProperties.ForegroundBrush == null)
                                    elements[i].TextRunProperties.SetForegroundBrush(rule.Value);
                foreach (var transformer in TextArea.TextView.LineTransformers)
                    transformer.Transform(line, elements);
                var paragraph = new Paragraph { Margin = new Thickness(0) };
                for (int i = 0; i < line.Length;)
                {
                    var run = elements[i].TextRunProperties;
                    int j = i;
                    while (j < line.Length && elements[j].TextRunProperties.SameAs(run))
                        j++;
                    paragraph.Inlines.Add(new Run(lines[n].Substring(i, j - i))
                    {
                        Foreground = run.ForegroundBrush ?? Foreground,
                        Background = run.BackgroundBrush,
                    });
                    i = j;
                }
                document.Blocks.Add(paragraph);
                offset += lines[n].Length + 1;
            }
            _box.Document = document;
            _lineNumbers.Text = ShowLineNumbers ? string.Join("\n", Enumerable.Range(1, lines.Length)) : "";
            _lineNumbers.FontFamily = FontFamily;

            var target = document.Blocks.ElementAtOrDefault(Math.Min(caretLine, lines.Length - 1)) as Paragraph;
            if (target != null)
            {
                var position = target.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                for (int i = 0; i < caretColumn && position.GetNextInsertionPosition(LogicalDirection.Forward) != null
                    && target.ContentEnd.CompareTo(position) > 0; i++)
                    position = position.GetNextInsertionPosition(LogicalDirection.Forward);
                _box.CaretPosition = position;
            }
            _rendering = false;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea
    {
        public Rendering.TextView TextView { get; } = new Rendering.TextView();
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public class DocumentLine
    {
        public DocumentLine(int lineNumber, int offset, int length)
        {
            LineNumber = lineNumber;
            Offset = offset;
            Length = length;
        }

        public int LineNumber { get; }
        public int Offset { get; }
        public int Length { get; }
        public int EndOffset => Offset + Length;
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class TextView
    {
        public ObservableCollection<IVisualLineTransformer> LineTransformers { get; } = new ObservableCollection<IVisualLineTransformer>();
    }

    /// <summary>
    /// Changes the look of a line's elements (one element per character here).
    /// </summary>
    public interface IVisualLineTransformer
    {
        void Transform(DocumentLine line, IList<VisualLineElement> elements);
    }

    public class VisualLineElement
    {
        public VisualLineElement(int relativeTextOffset) { RelativeTextOffset = relativeTextOffset; }
        public int RelativeTextOffset { get; }
        public VisualLineElementTextRunProperties TextRunProperties { get; } = new VisualLineElementTextRunProperties();
    }

    public class VisualLineElementTextRunProperties
    {
        public Brush ForegroundBrush { get; private set; }
        public Brush BackgroundBrush { get; private set; }
        public void SetForegroundBrush(Brush brush) { ForegroundBrush = brush; }
        public void SetBackgroundBrush(Brush brush) { BackgroundBrush = brush; }

        internal bool SameAs(VisualLineElementTextRunProperties other)
        {
            return ForegroundBrush == other.ForegroundBrush && BackgroundBrush == other.BackgroundBrush;
        }
    }

    public abstract class DocumentColorizingTransformer : IVisualLineTransformer
    {
        private DocumentLine _line;
        private IList<VisualLineElement> _elements;

        public void Transform(DocumentLine line, IList<VisualLineElement> elements)
        {
            _line = line;
            _elements = elements;
            ColorizeLine(line);
        }

        protected abstract void ColorizeLine(DocumentLine line);

        /// <summary>
        /// Applies the action to the elements between the two document offsets.
        /// </summary>
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
        {
            // Offsets outside the current line are clamped in this stub, while AvalonEdit throws
            // ArgumentOutOfRangeException for them.
            for (int offset = Math.Max(startOffset, _line.Offset); offset < Math.Min(endOffset, _line.EndOffset); offset++)
                action(_elements[offset - _line.Offset]);
        }
    }
}
