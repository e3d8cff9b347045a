// Stand-in for Windows.Data.Xml.Dom over System.Xml: XPath lookups return null when nothing
// matches; SelectSingleNodeNS takes a PropertySet of prefix to namespace URI.
using System.Collections.Generic;
using System.Xml;
using Windows.Foundation.Collections;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        string InnerText { get; }
    }

    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument document = new System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            document.LoadXml(xml);
        }

        public XmlElement DocumentElement
        {
            get { return document.DocumentElement == null ? null : new XmlElement(document.DocumentElement); }
        }
    }

    public sealed class XmlElement : IXmlNode
    {
        private readonly XmlNode node;

        internal XmlElement(XmlNode node)
        {
            this.node = node;
        }

        public string InnerText
        {
            get { return node.InnerText; }
        }

        /// <summary>
        /// Every match is wrapped as an XmlElement, even an attribute or a text node. The Windows
        /// Runtime returns a node of its own kind, such as an XmlAttribute for an attribute.
        /// </summary>
        private static IXmlNode Wrap(XmlNode found)
        {
            return found == null ? null : new XmlElement(found);
        }

        public IXmlNode SelectSingleNode(string xpath)
        {
            return Wrap(node.SelectSingleNode(xpath));
        }

        public IXmlNode SelectSingleNodeNS(string xpath, object namespaces)
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            foreach (KeyValuePair<string, object> pair in (PropertySet)namespaces)
            {
                manager.AddNamespace(pair.Key, (string)pair.Value);
            }
            return Wrap(node.SelectSingleNode(xpath, manager));
        }
    }
}
