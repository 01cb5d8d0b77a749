// Stand-in of the AvalonEdit text editor (see README): syntax highlighting definitions, read from
// XSHD files (colors, keywords, rules and single-line spans) and registered by name.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
    public interface IHighlightingDefinition
    {
        string Name { get; }

        /// <summary>
        /// Patterns and the brush of the text they match; later rules do not recolor earlier matches.
        /// </summary>
        IList<KeyValuePair<Regex, Brush>> Rules { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly Dictionary<string, IHighlightingDefinition> _definitions = new Dictionary<string, IHighlightingDefinition>();

        /// <summary>
        /// Starts empty in this stub, unlike AvalonEdit's Instance, which already has its built-in
        /// definitions, such as C# and XML, registered.
        /// </summary>
        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
        {
            // Names and extensions share one dictionary in this stub, so GetDefinition also finds
            // a definition by an extension such as ".cs". AvalonEdit keeps extensions apart, for
            // GetDefinitionByExtension.
            _definitions[name] = highlighting;
            foreach (string extension in extensions)
                _definitions[extension] = highlighting;
        }

        public IHighlightingDefinition GetDefinition(string name)
        {
            IHighlightingDefinition definition;
            return _definitions.TryGetValue(name, out definition) ? definition : null;
        }
    }

    /// <summary>
    /// Turns a registered name (as written in XAML) into its definition.
    /// </summary>
    public class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var name = value as string;
            return name != null ? HighlightingManager.Instance.GetDefinition(name) : base.ConvertFrom(context, culture, value);
        }
    }

    internal class HighlightingDefinition : IHighlightingDefinition
    {
        public string Name { get; set; }
        public IList<KeyValuePair<Regex, Brush>> Rules { get; } = new List<KeyValuePair<Regex, Brush>>();
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            var root = XElement.Load(reader);
            var colors = root.Elements().Where(e => e.Name.LocalName == "Color")
                .ToDictionary(e => (string)e.Attribute("name"), e => (Brush)new BrushConverter().ConvertFromInvariantString((string)e.Attribute("foreground")));
            var definition = new HighlightingDefinition { Name = (string)root.Attribute("name") };
            // Every rule whose parent is a RuleSet joins one flat list here, including rule sets
            // nested inside spans. AvalonEdit applies a nested rule set only inside its span.
            foreach (var rule in root.Descendants().Where(e => e.Parent.Name.LocalName == "RuleSet"))
            {
                Brush brush;
                colors.TryGetValue((string)rule.Attribute("color") ?? "", out brush);
                string pattern = null;
                switch (rule.Name.LocalName)
                {
                    case "Span":
                        // without an end, a span runs to the end of the line
                        string end = (string)rule.Attribute("end");
                        pattern = "(" + (string)rule.Attribute("begin") + ")" + (end == null ? ".*" : ".*?(" + end + "|$)");
                        break;
                    case "Keywords":
                        pattern = @"\b(" + string.Join("|", rule.Elements().Select(w => Regex.Escape(w.Value.Trim()))) + @")\b";
                        break;
                    case "Rule":
                        pattern = rule.Value.Trim();
                        break;
                }
                if (pattern != null)
                    definition.Rules.Add(new KeyValuePair<Regex, Brush>(new Regex(pattern), brush ?? Brushes.Black));
            }
            return definition;
        }
    }
}
