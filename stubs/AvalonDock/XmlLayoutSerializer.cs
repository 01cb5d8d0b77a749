// Stand-in of the AvalonDock docking library (see README): writes the layout tree as XML and reads
// it back, asking its callback for the content of each document and anchorable.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    public class LayoutSerializationCallbackEventArgs : CancelEventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model) { Model = model; }
        public LayoutContent Model { get; }
        public object Content { get; set; }
    }

    public class XmlLayoutSerializer
    {
        private readonly DockingManager _manager;

        public XmlLayoutSerializer(DockingManager manager) { _manager = manager; }

        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        public void Serialize(TextWriter writer) { ToXml(_manager.Layout).Save(writer); }

        public void Deserialize(TextReader reader)
        {
            var root = (LayoutRoot)FromXml(XElement.Load(reader));
            foreach (var content in root.Descendents().OfType<LayoutContent>().ToList())
            {
                var args = new LayoutSerializationCallbackEventArgs(content);
                LayoutSerializationCallback?.Invoke(this, args);
                if (args.Cancel)
                    ((IList)content.Parent.GetType().GetProperty("Children").GetValue(content.Parent)).Remove(content);
                else
                    content.Content = args.Content;
            }
            _manager.Layout = root;
        }

        /// <summary>
        /// Only element type names, Title, Orientation and DockWidth are written. The library also
        /// writes a ContentId for each content, which its callback uses to match saved contents to
        /// live ones. Here, floating sizes, selection and auto-hide state are lost. Hidden
        /// anchorables, being outside the tree, are not written at all.
        /// </summary>
        private static XElement ToXml(ILayoutElement element)
        {
            var xml = new XElement(element.GetType().Name, element.ChildElements.Select(ToXml));
            var content = element as LayoutContent;
            if (content != null)
                xml.SetAttributeValue("Title", content.Title);
            var panel = element as LayoutPanel;
            if (panel != null)
                xml.SetAttributeValue("Orientation", panel.Orientation);
            var group = element as LayoutAnchorablePaneGroup;
            if (group != null)
            {
                xml.SetAttributeValue("Orientation", group.Orientation);
                xml.SetAttributeValue("DockWidth", group.DockWidth.Value);
            }
            return xml;
        }

        private static LayoutElement FromXml(XElement xml)
        {
            var element = (LayoutElement)Activator.CreateInstance(typeof(LayoutRoot).Assembly.GetType(typeof(LayoutRoot).Namespace + "." + xml.Name.LocalName, true));
            var content = element as LayoutContent;
            if (content != null)
                content.Title = (string)xml.Attribute("Title");
            var panel = element as LayoutPanel;
            if (panel != null)
                panel.Orientation = (Orientation)Enum.Parse(typeof(Orientation), (string)xml.Attribute("Orientation"));
            var group = element as LayoutAnchorablePaneGroup;
            if (group != null)
            {
                group.Orientation = (Orientation)Enum.Parse(typeof(Orientation), (string)xml.Attribute("Orientation"));
                group.DockWidth = new GridLength((double)xml.Attribute("DockWidth"));
            }
            var root = element as LayoutRoot;
            foreach (var child in xml.Elements().Select(FromXml))
            {
                if (root != null)
                    root.RootPanel = (LayoutPanel)child;
                else
                    ((IList)element.GetType().GetProperty("Children").GetValue(element)).Add(child);
            }
            return element;
        }
    }
}
