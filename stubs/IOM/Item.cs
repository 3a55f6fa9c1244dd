// STAND-IN: not the IOM client library. Innovator, Item and HttpServerConnection with only the
// members that the console and its library call; requests go to the in-process stand-in server of Server.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Aras.IOM
{
    public class HttpServerConnection
    {
        private readonly string folder;
        private readonly string database;
        private Server server;

        /// <summary>
        /// Only the URL and database are kept. The userName, password, locale and timeZone
        /// arguments are ignored in this stub, whereas the real connection sends the credentials
        /// and locale to the server when it logs in.
        /// </summary>
        public HttpServerConnection(string innovatorServerUrl, string database, string userName, string password, string locale, string timeZone)
        {
            const string page = "/Server/InnovatorServer.aspx";
            folder = innovatorServerUrl.EndsWith(page) ? innovatorServerUrl.Substring(0, innovatorServerUrl.Length - page.Length) : innovatorServerUrl;
            this.database = database;
        }

        public int Timeout { get; set; }

        public Item Login()
        {
            var reply = new XmlDocument();
            reply.LoadXml("<Envelope><Body><Result/></Body></Envelope>");
            try
            {
                server = new Server(folder, database);
            }
            catch (Fault f)
            {
                reply.LoadXml("<Envelope><Body><Fault><faultcode/><faultstring/><detail/></Fault></Body></Envelope>");
                reply.SelectSingleNode("//faultcode").InnerText = f.Code;
                reply.SelectSingleNode("//faultstring").InnerText = f.Message;
                reply.SelectSingleNode("//detail").InnerText = f.Detail;
            }
            return Item.From(null, reply);
        }

        public void Logout()
        {
            server = null;
        }

        internal XmlDocument Send(string aml)
        {
            if (server == null)
                throw new InvalidOperationException("Not logged in");
            return server.Process(aml);
        }
    }

    public class Innovator
    {
        private readonly HttpServerConnection connection;

        public Innovator(HttpServerConnection connection)
        {
            this.connection = connection;
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public string getNewID()
        {
            return NewId();
        }

        public HttpServerConnection getConnection()
        {
            return connection;
        }

        public Item newItem()
        {
            return new Item(this);
        }

        public Item newItem(string itemTypeName, string action = null)
        {
            Item item = newItem();
            item.loadAML("<AML><Item/></AML>");
            item.setAttribute("type", itemTypeName);
            if (action != null)
                item.setAttribute("action", action);
            return item;
        }

        public Item applyAML(string aml)
        {
            return Item.From(this, connection.Send(aml));
        }

        /// <summary>The stand-in server has no SQL engine; it carries out only the UPDATE of one item by id.</summary>
        public Item applySQL(string sql)
        {
            return Item.From(this, connection.Send("<Item type='SQL' action='applySQL'>" + System.Security.SecurityElement.Escape(sql) + "</Item>"));
        }

        public Item getItemInDom(XmlDocument dom)
        {
            var node = dom.SelectSingleNode("//Item") as XmlElement;
            return node == null ? null : new Item(this) { dom = dom, node = node };
        }
    }

    public class Item
    {
        public const string XPathResultItem = "//Result/Item";

        private readonly Innovator innovator;
        private List<XmlElement> nodeList;
        public XmlDocument dom;
        public XmlElement node;

        internal Item(Innovator innovator)
        {
            this.innovator = innovator;
            dom = new XmlDocument();
        }

        internal static Item From(Innovator innovator, XmlDocument reply)
        {
            var item = new Item(innovator) { dom = reply };
            item.SetNodes(reply.SelectNodes(XPathResultItem));
            return item;
        }

        private Item Collection(XmlNodeList nodes)
        {
            var item = new Item(innovator) { dom = dom };
            item.SetNodes(nodes);
            return item;
        }

        private void SetNodes(XmlNodeList nodes)
        {
            nodeList = nodes.OfType<XmlElement>().ToList();
            node = nodeList.Count == 1 ? nodeList[0] : null;
        }

        private IEnumerable<XmlElement> Nodes()
        {
            return nodeList ?? (node == null ? new List<XmlElement>() : new List<XmlElement> { node });
        }

        public void loadAML(string aml)
        {
            dom.LoadXml(aml);
            nodeList = null;
            node = (XmlElement)(dom.DocumentElement.Name == "Item" ? dom.DocumentElement : dom.SelectSingleNode("//Item"));
        }

        public Item apply()
        {
            return innovator.applyAML(node.OuterXml);
        }

        public string getAttribute(string name)
        {
            return node.HasAttribute(name) ? node.GetAttribute(name) : null;
        }

        public void setAttribute(string name, string value)
        {
            node.SetAttribute(name, value);
        }

        public string getProperty(string name)
        {
            XmlNode p = node == null ? null : node.SelectSingleNode(name);
            return p == null ? null : p.InnerText;
        }

        public void setProperty(string name, string value)
        {
            XmlNode p = node.SelectSingleNode(name) ?? node.AppendChild(dom.CreateElement(name));
            p.InnerText = value;
        }

        public string getPropertyAttribute(string propertyName, string attributeName)
        {
            var p = node == null ? null : node.SelectSingleNode(propertyName) as XmlElement;
            return p == null || !p.HasAttribute(attributeName) ? null : p.GetAttribute(attributeName);
        }

        public void setPropertyItem(string propertyName, Item item)
        {
            setProperty(propertyName, "");
            node.SelectSingleNode(propertyName).AppendChild(dom.ImportNode(item.node, true));
        }

        public Item createPropertyItem(string propertyName, string itemTypeName, string action)
        {
            setPropertyItem(propertyName, innovator.newItem(itemTypeName, action));
            return new Item(innovator) { dom = dom, node = (XmlElement)node.SelectSingleNode(propertyName + "/Item") };
        }

        private XmlNode RelationshipsNode()
        {
            return node.SelectSingleNode("Relationships") ?? node.AppendChild(dom.CreateElement("Relationships"));
        }

        public Item createRelationship(string itemTypeName, string action)
        {
            Item relationship = innovator.newItem(itemTypeName, action);
            addRelationship(relationship);
            return new Item(innovator) { dom = dom, node = (XmlElement)RelationshipsNode().LastChild };
        }

        public void addRelationship(Item item)
        {
            RelationshipsNode().AppendChild(dom.ImportNode(item.node, true));
        }

        public void removeRelationship(Item item)
        {
            foreach (XmlElement relationship in item.Nodes())
                if (relationship.ParentNode != null && relationship.ParentNode.ParentNode == node)
                    relationship.ParentNode.RemoveChild(relationship);
        }

        public Item getRelationships(string itemTypeName = null)
        {
            return Collection(node.SelectNodes(itemTypeName == null ? "Relationships/Item" : "Relationships/Item[@type='" + itemTypeName + "']"));
        }

        public Item getRelatedItem()
        {
            var related = node.SelectSingleNode("related_id/Item") as XmlElement;
            return related == null ? null : new Item(innovator) { dom = dom, node = related };
        }

        public Item getItemsByXPath(string xpath)
        {
            return Collection(node != null ? node.SelectNodes(xpath) : dom.SelectNodes(xpath));
        }

        public int getItemCount()
        {
            return isError() ? -1 : Nodes().Count();
        }

        public Item getItemByIndex(int index)
        {
            return new Item(innovator) { dom = dom, node = Nodes().ElementAt(index) };
        }

        public string getID()
        {
            return node.HasAttribute("id") ? node.GetAttribute("id") : getProperty("id");
        }

        public string getType()
        {
            return node.GetAttribute("type");
        }

        private string Fault(string name)
        {
            XmlNode n = dom.SelectSingleNode("//*[local-name()='Fault']/" + name);
            return n == null ? "" : n.InnerText;
        }

        public bool isError()
        {
            return dom.SelectSingleNode("//*[local-name()='Fault']") != null;
        }

        public bool isEmpty()
        {
            return isError() && getErrorCode() == "0";
        }

        public string getErrorCode()
        {
            return Fault("faultcode");
        }

        public string getErrorString()
        {
            return Fault("faultstring");
        }

        public string getErrorDetail()
        {
            return Fault("detail");
        }

        /// <summary>The file is copied into the database's files folder when the add is applied.</summary>
        public void attachPhysicalFile(string filePath)
        {
            node.SetAttribute("physical_file", Path.GetFullPath(filePath));
        }
    }
}
