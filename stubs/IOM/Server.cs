// STAND-IN: not the PLM server. It answers the AML that the console and its library send, in process, on a
// database that is one XML file: the server URL names a folder, database D is D.xml there, a flat
// <AML> of every item (relationships are items with source_id). The file is read at login and
// written after every change. User names and passwords are not checked. There is no SQL engine:
// applySQL carries out only the UPDATE of one item's columns by id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aras.IOM
{
    internal class Fault : Exception
    {
        public readonly string Code;
        public readonly string Detail;

        public Fault(string code, string message, string detail = null) : base(message)
        {
            Code = code;
            Detail = detail ?? message;
        }
    }

    internal class Server
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// The where clause is read only as terms of the form column = 'value' joined by and, and
        /// each term is tested as an exact string match. The real server hands the clause to SQL,
        /// whereas OR, LIKE, IN and other operators are refused here.
        /// </summary>
        private static readonly Regex WhereTerm = new Regex(@"^\s*(?:\[[^\]]+\]\.)?\[?(\w+)\]?\s*=\s*'([^']*)'\s*$");

        // UPDATE innovator.<TABLE> SET [col] = N'value'[, ...] WHERE id='...', with T-SQL quoting.
        private static readonly Regex SqlAssignment = new Regex(@"\[((?:[^\]]|\]\])+)\]\s*=\s*N'((?:[^']|'')*)'");
        private static readonly Regex SqlUpdate = new Regex(@"^\s*UPDATE\s+innovator\.(\w+)\s+SET\s+(" + SqlAssignment + @"(?:\s*,\s*" + SqlAssignment
            + @")*)\s+WHERE\s+id\s*=\s*'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string path;
        private readonly XmlDocument db = new XmlDocument();
        private bool changed;

        public Server(string folder, string database)
        {
            path = Path.Combine(folder, database + ".xml");
            if (!File.Exists(path))
                throw new Fault("1", "Database '" + database + "' is not available", "No file " + path);
            db.Load(path);
        }

        public XmlDocument Process(string aml)
        {
            var request = new XmlDocument();
            string text = aml.Trim();
            var response = new XmlDocument();
            XmlElement body = response.CreateElement("SOAP-ENV", "Body", Soap);
            response.AppendChild(response.CreateElement("SOAP-ENV", "Envelope", Soap)).AppendChild(body);
            try
            {
                request.LoadXml(text.StartsWith("<AML") ? text : "<AML>" + text + "</AML>");
                XmlElement result = response.CreateElement("Result");
                foreach (XmlElement item in request.DocumentElement.SelectNodes("Item"))
                {
                    List<XmlElement> found = Apply(item, null);
                    if (found.Count == 0 && item.GetAttribute("action") == "get")
                        throw new Fault("0", "No items of type " + item.GetAttribute("type") + " found.");
                    foreach (XmlElement r in found)
                        result.AppendChild(response.ImportNode(r, true));
                }
                body.AppendChild(result);
            }
            catch (Exception e) when (e is Fault || e is XmlException)
            {
                var fault = e as Fault ?? new Fault("1", e.Message);
                XmlElement f = (XmlElement)body.AppendChild(response.CreateElement("SOAP-ENV", "Fault", Soap));
                f.AppendChild(response.CreateElement("faultcode")).InnerText = fault.Code;
                f.AppendChild(response.CreateElement("faultstring")).InnerText = fault.Message;
                f.AppendChild(response.CreateElement("detail")).InnerText = fault.Detail;
                if (changed)
                    db.Load(path);
                changed = false;
            }
            if (changed)
                db.Save(path);
            changed = false;
            return response;
        }

        private List<XmlElement> Apply(XmlElement req, string parentId)
        {
            switch (req.GetAttribute("action"))
            {
                case "get":
                    return Find(req, parentId).Select(i => Output(i, req)).ToList();
                case "add":
                case "create":
                    return Reply(req, Add(req, parentId));
                case "edit":
                case "update":
                    return Targets(req, parentId, true).Select(i => Reply(req, Edit(i, req))[0]).ToList();
                case "merge":
                    List<XmlElement> existing = Targets(req, parentId, false);
                    return existing.Count == 0 ? Reply(req, Add(req, parentId)) : existing.Select(i => Reply(req, Edit(i, req))[0]).ToList();
                // Both delete and purge are handled alike here, and each also recursively removes
                // every item whose source_id is the deleted id. The real server treats them
                // differently for versioned items.
                case "delete":
                case "purge":
                    foreach (XmlElement item in Targets(req, parentId, req.HasAttribute("id")))
                        Delete(item);
                    return new List<XmlElement>();
                case "lock":
                case "unlock":
                    return Targets(req, parentId, true).Select(i =>
                    {
                        // Locking writes one fixed id into locked_by_id whatever the user, and
                        // unlocking clears it; no check is made that another user holds the lock.
                        // The real server records the logged-in user's id and refuses to lock an
                        // item that someone else has locked.
                        SetProperty(i, "locked_by_id", req.GetAttribute("action") == "lock" ? "30B991F927274FA3829655F50C99472E" : "");
                        return Output(i, null);
                    }).ToList();
                case "applySQL":
                    ApplySql(req.InnerText);
                    return new List<XmlElement>();
                default:
                    throw new Fault("1", "Action '" + req.GetAttribute("action") + "' is not supported by the stand-in server");
            }
        }

        private List<XmlElement> Reply(XmlElement req, XmlElement item)
        {
            if (req.GetAttribute("doGetItem") != "0")
                return new List<XmlElement> { Output(item, null) };
            XmlElement bare = db.CreateElement("Item");
            bare.SetAttribute("type", item.GetAttribute("type"));
            bare.SetAttribute("id", item.GetAttribute("id"));
            return new List<XmlElement> { bare };
        }

        private IEnumerable<XmlElement> Items()
        {
            return db.DocumentElement.ChildNodes.OfType<XmlElement>();
        }

        private XmlElement ById(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Items().FirstOrDefault(i => i.GetAttribute("id") == id);
        }

        private static string Property(XmlElement item, string name)
        {
            if (name == "id")
                return item.GetAttribute("id");
            XmlNode p = item.SelectSingleNode(name);
            return p == null ? null : p.InnerText;
        }

        private void SetProperty(XmlElement item, string name, string value)
        {
            XmlNode p = item.SelectSingleNode(name) ?? item.AppendChild(db.CreateElement(name));
            p.InnerText = value;
            changed = true;
        }

        /// <summary>Items of the request's type that meet its id, idlist, where and property criteria.</summary>
        private List<XmlElement> Find(XmlElement req, string parentId)
        {
            string type = req.GetAttribute("type");
            IEnumerable<XmlElement> found = Items().Where(i => i.GetAttribute("type") == type);
            if (parentId != null)
                found = found.Where(i => Property(i, "source_id") == parentId);
            if (req.HasAttribute("id"))
                found = found.Where(i => i.GetAttribute("id") == req.GetAttribute("id"));
            if (req.HasAttribute("idlist"))
            {
                string[] ids = req.GetAttribute("idlist").Split(',').Select(s => s.Trim()).ToArray();
                found = found.Where(i => ids.Contains(i.GetAttribute("id")));
            }
            if (req.GetAttribute("where").Trim().Length > 0)
            {
                foreach (string term in Regex.Split(req.GetAttribute("where"), @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match m = WhereTerm.Match(term);
                    if (!m.Success)
                        throw new Fault("1", "The stand-in server can't read the where clause: " + term);
                    found = found.Where(i => Property(i, m.Groups[1].Value) == m.Groups[2].Value);
                }
            }
            foreach (XmlElement criterion in req.ChildNodes.OfType<XmlElement>().Where(c => c.Name != "Relationships"))
            {
                var nested = criterion.SelectSingleNode("Item") as XmlElement;
                if (nested == null)
                {
                    // A property criterion is an exact comparison with the stored text. Condition
                    // attributes on the criterion, such as like or in, are ignored in this stub,
                    // while the real server applies them.
                    found = found.Where(i => (Property(i, criterion.Name) ?? "") == criterion.InnerText);
                }
                else if (nested.HasAttribute("id") || nested.HasAttribute("where") || nested.HasAttribute("idlist") || nested.HasChildNodes)
                {
                    var ids = new HashSet<string>(Find(nested, null).Select(i => i.GetAttribute("id")));
                    found = found.Where(i => ids.Contains(Property(i, criterion.Name) ?? ""));
                }
            }
            return found.ToList();
        }

        private List<XmlElement> Targets(XmlElement req, string parentId, bool required)
        {
            List<XmlElement> found;
            if (req.HasAttribute("id"))
                found = Items().Where(i => i.GetAttribute("id") == req.GetAttribute("id")).ToList();
            else if (req.HasAttribute("where"))
                found = Find(CriteriaOnly(req), null);
            else
                found = parentId == null ? new List<XmlElement>() : Find(CriteriaOnly(req), parentId);
            if (found.Count == 0 && required)
                throw new Fault("1", "No item of type " + req.GetAttribute("type") + " to " + req.GetAttribute("action") + " ("
                    + (req.HasAttribute("id") ? "id " + req.GetAttribute("id") : req.GetAttribute("where")) + ")");
            return found;
        }

        private static XmlElement CriteriaOnly(XmlElement req)
        {
            var criteria = (XmlElement)req.CloneNode(false);
            if (!req.HasAttribute("where"))
                foreach (XmlElement p in req.SelectNodes("related_id"))
                    criteria.AppendChild(p.CloneNode(true));
            return criteria;
        }

        /// <summary>A copy of a stored item with the selected properties and the requested relationships.</summary>
        private XmlElement Output(XmlElement item, XmlElement req)
        {
            XmlElement result = db.CreateElement("Item");
            result.SetAttribute("type", item.GetAttribute("type"));
            result.SetAttribute("id", item.GetAttribute("id"));
            string[] selects = (req == null ? "" : req.GetAttribute("select")).Split('|');
            HashSet<string> select = Select(selects[0]);
            result.AppendChild(db.CreateElement("id")).InnerText = item.GetAttribute("id");
            foreach (XmlElement p in item.ChildNodes)
            {
                if (select != null && !select.Contains(p.Name))
                    continue;
                XmlElement copy = (XmlElement)result.AppendChild(db.CreateElement(p.Name));
                copy.InnerText = p.InnerText;
                // Whether a property points at an item is guessed: any 32-character value equal to
                // a stored id is treated as an item reference. The real server decides this from
                // the property's data type.
                XmlElement target = p.InnerText.Length == 32 ? ById(p.InnerText) : null;
                if (target == null || target == item)
                    continue;
                copy.SetAttribute("type", target.GetAttribute("type"));
                copy.SetAttribute("keyed_name", Property(target, "keyed_name") ?? "");
                if (Property(target, "name") != null)
                    copy.SetAttribute("name", Property(target, "name"));
                var expand = req == null ? null : req.SelectSingleNode(p.Name + "/Item") as XmlElement;
                if ((p.Name == "related_id" && (req == null || req.GetAttribute("related_expand") != "0")) || expand != null)
                {
                    copy.InnerText = "";
                    copy.AppendChild(Output(target, expand));
                }
            }
            var relationships = new List<XmlElement>();
            if (req != null)
            {
                foreach (XmlElement relReq in req.SelectNodes("Relationships/Item"))
                    relationships.AddRange(Find(relReq, item.GetAttribute("id")).Select(r => Output(r, relReq)));
                string[] config = req.GetAttribute("configPath").Split('|');
                for (int level = 1; level < config.Length; level++)
                {
                    XmlElement relReq = db.CreateElement("Item");
                    relReq.SetAttribute("type", config[level]);
                    relReq.SetAttribute("select", level < selects.Length ? selects[level] : "");
                    relationships.AddRange(Find(relReq, item.GetAttribute("id")).Select(r => Output(r, relReq)));
                }
            }
            if (relationships.Count > 0)
            {
                XmlNode rels = result.AppendChild(db.CreateElement("Relationships"));
                relationships.ForEach(r => rels.AppendChild(r));
            }
            return result;
        }

        /// <summary>The selected names; null when all are selected.</summary>
        private static HashSet<string> Select(string select)
        {
            var names = new HashSet<string>();
            // Parenthesised and bracketed parts of select are dropped before splitting, so a
            // nested select on an item property is not applied as the real server applies it.
            // Names starting with xp- are skipped.
            foreach (string part in Regex.Replace(select, @"\([^)]*\)|\[[^\]]*\]", "").Split(','))
            {
                string name = part.Trim();
                if (name == "*")
                    return null;
                if (name.Length > 0 && !name.StartsWith("xp-"))
                    names.Add(name);
            }
            return names.Count == 0 ? null : names;
        }

        private XmlElement Add(XmlElement req, string parentId)
        {
            string id = req.GetAttribute("id");
            if (id.Length == 0)
                id = Innovator.NewId();
            else if (ById(id) != null)
                throw new Fault("1", "Item of type " + req.GetAttribute("type") + " with id " + id + " already exists");
            XmlElement item = db.CreateElement("Item");
            item.SetAttribute("type", req.GetAttribute("type"));
            item.SetAttribute("id", id);
            db.DocumentElement.AppendChild(item);
            if (parentId != null)
                SetProperty(item, "source_id", parentId);
            // On add, only source_id, config_id, is_current, generation and keyed_name are filled
            // in besides the requested properties. The real server also sets system properties
            // such as created_on and created_by_id and checks required properties.
            SetProperty(item, "config_id", id);
            SetProperty(item, "is_current", "1");
            SetProperty(item, "generation", "1");
            Update(item, req);
            if (req.HasAttribute("physical_file"))
            {
                string folder = Path.Combine(Path.ChangeExtension(path, ".files"), id);
                Directory.CreateDirectory(folder);
                File.Copy(req.GetAttribute("physical_file"), Path.Combine(folder, Property(item, "filename") ?? Path.GetFileName(req.GetAttribute("physical_file"))), true);
            }
            return item;
        }

        private XmlElement Edit(XmlElement item, XmlElement req)
        {
            Update(item, req);
            return item;
        }

        private void Update(XmlElement item, XmlElement req)
        {
            // Properties carrying xml:lang are skipped, so translated values are never stored; the
            // real server keeps them per language.
            foreach (XmlElement p in req.ChildNodes.OfType<XmlElement>().Where(p => p.Name != "Relationships" && p.Name != "id" && !p.HasAttribute("xml:lang")))
            {
                var nested = p.SelectSingleNode("Item") as XmlElement;
                string value = nested == null ? p.InnerText : Resolve(nested);
                if ((p.Name == "source_id" || p.Name == "related_id") && value.Length > 0 && ById(value) == null)
                    throw new Fault("1", "The " + p.Name + " of the " + item.GetAttribute("type") + " refers to no item: " + value);
                SetProperty(item, p.Name, value);
            }
            SetProperty(item, "keyed_name", KeyedName(item));
            foreach (XmlElement rel in req.SelectNodes("Relationships/Item"))
            {
                if (!rel.HasAttribute("action"))
                    rel.SetAttribute("action", "add");
                if (rel.GetAttribute("action") != "get")
                    Apply(rel, item.GetAttribute("id"));
            }
        }

        /// <summary>The id that a nested Item stands for, after applying it.</summary>
        private string Resolve(XmlElement nested)
        {
            if (nested.GetAttribute("action") == "get")
            {
                List<XmlElement> found = Find(nested, null);
                if (found.Count == 0)
                    throw new Fault("1", "Referenced item of type " + nested.GetAttribute("type") + " not found", nested.OuterXml);
                return found[0].GetAttribute("id");
            }
            List<XmlElement> applied = Apply(nested, null);
            return applied.Count > 0 ? applied[0].GetAttribute("id") : nested.GetAttribute("id");
        }

        /// <summary>The values of the ItemType's properties with a keyed_name_order, else the name.</summary>
        private string KeyedName(XmlElement item)
        {
            XmlElement itemType = Items().FirstOrDefault(i => i.GetAttribute("type") == "ItemType" && Property(i, "name") == item.GetAttribute("type"));
            string keyed = "";
            if (itemType != null)
            {
                keyed = string.Join(" ", Items()
                    .Where(p => p.GetAttribute("type") == "Property" && Property(p, "source_id") == itemType.GetAttribute("id")
                        && !string.IsNullOrEmpty(Property(p, "keyed_name_order")))
                    .OrderBy(p => int.Parse(Property(p, "keyed_name_order")))
                    .Select(p => Property(item, Property(p, "name")))
                    .Where(v => !string.IsNullOrEmpty(v)));
            }
            return keyed.Length > 0 ? keyed : Property(item, "name") ?? Property(item, "keyed_name") ?? item.GetAttribute("id");
        }

        /// <summary>Sets the columns on the item of that id whose type is the table.</summary>
        private void ApplySql(string sql)
        {
            Match update = SqlUpdate.Match(sql);
            if (!update.Success)
                throw new Fault("1", "The stand-in server carries out only UPDATE innovator.<TABLE> SET [column] = N'value', ... WHERE id='...'", sql);
            XmlElement item = ById(update.Groups[update.Groups.Count - 1].Value.Replace("''", "'"));
            if (item == null || item.GetAttribute("type").Replace(' ', '_').ToUpperInvariant() != update.Groups[1].Value.ToUpperInvariant())
                return;
            foreach (Match set in SqlAssignment.Matches(update.Groups[2].Value))
            {
                string column = set.Groups[1].Value.Replace("]]", "]");
                if (!Regex.IsMatch(column, @"^[A-Za-z_]\w*$"))
                    throw new Fault("1", "Invalid column name '" + column + "'", sql);
                SetProperty(item, column, set.Groups[2].Value.Replace("''", "'"));
            }
        }

        private void Delete(XmlElement item)
        {
            string id = item.GetAttribute("id");
            foreach (XmlElement child in Items().Where(i => Property(i, "source_id") == id).ToList())
                Delete(child);
            item.ParentNode.RemoveChild(item);
            changed = true;
        }
    }
}
