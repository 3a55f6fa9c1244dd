/*
 * Holds an import manifest as XML: an imports root with package elements, whose dependson elements
 * list referenced_element entries with id, type and descr. The Add methods return a matching
 * existing node or create one, so repeated calls do not duplicate entries. GetDependsOnInfo gives
 * a package's entries in the map shape that CPackageDefManager.AddDependencyInfo takes.
 * GetPackageNamesInImportOrder puts each package after the imported packages it depends on,
 * warning about cycles and unknown dependencies.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    public class ManifestFile
    {
        private XmlDocument _doc;
        // Packages whose dependencies are being placed; meeting one of them again is a cycle.
        private Hashtable _pkgsInProgress = new Hashtable();

        public ManifestFile()
        {
            _doc = new XmlDocument();
            _doc.LoadXml("<imports/>");
        }

        /// <summary>
        /// Loads an existing manifest; the parameterless constructor starts an empty imports root
        /// instead.
        /// </summary>
        public ManifestFile(string path)
        {
            _doc = new XmlDocument();
            _doc.Load(path);
        }

        /// <summary>
        /// A non-core package gets its last name segment plus \Import as path, e.g.
        /// com.example.tools gets tools\Import. A core package gets .\, which GetPackagePath later
        /// extends with its dotted name as folders.
        /// </summary>
        public XmlElement AddPackage(string pkgName)
        {
            XmlNode pkg_node = _doc.SelectSingleNode(String.Format("imports/package[@name='{0}']", pkgName));
            if (pkg_node == null)
            {
                pkg_node = _doc.CreateNode(XmlNodeType.Element, "package", "");
                XmlAttribute attrName = _doc.CreateAttribute("name");
                attrName.Value = pkgName;
                pkg_node.Attributes.Append(attrName);

                XmlAttribute attrPath = _doc.CreateAttribute("path");
                if (ExportImportBase.IsCorePackage(pkgName))
                {
                    attrPath.Value = ".\\";
                } else {
                    Regex rx = new Regex("([^\\.]+)$",RegexOptions.IgnoreCase);
                    Match m = rx.Match(pkgName);
                    string path = m.Groups[1].ToString();
                    attrPath.Value = String.Format("{0}\\Import",path);
                }
                pkg_node.Attributes.Append(attrPath);
                
                _doc.DocumentElement.AppendChild(pkg_node);
            }
            return (XmlElement)pkg_node;
        }

        /// <summary>
        /// Throws for a null package node or a blank name; otherwise returns the dependson child
        /// with that name, creating it if absent.
        /// </summary>
        public XmlElement AddDependsOn(XmlElement pnode, string dpkgName)
        {
            if (pnode == null)
            {
                throw new ArgumentNullException("Passed 'package' node is 'null'");
            }
            if (dpkgName == null || dpkgName.Trim().Length == 0)
            {
                throw new ArgumentException("Name of 'dependson' package can't be 'null' or empty");
            }
            XmlNode d_node = pnode.SelectSingleNode(String.Format("dependson[@name='{0}']", dpkgName));
            if (d_node == null)
            {
                d_node = _doc.CreateNode(XmlNodeType.Element, "dependson", "");
                XmlAttribute attrName = _doc.CreateAttribute("name");
                attrName.Value = dpkgName;
                ((XmlElement)d_node).SetAttributeNode(attrName);

                pnode.AppendChild(d_node);
            }
            return (XmlElement)d_node;
        }
        
        public XmlElement AddReferencedElement(XmlElement dnode, ExportItem relem)
        {
            if (dnode == null || relem == null)
            {
                throw new ArgumentNullException();
            }
            XmlNode r_node = dnode.SelectSingleNode(String.Format("referenced_element[@id='{0}']", relem.idName));
            if (r_node == null)
            {
                r_node = _doc.CreateNode(XmlNodeType.Element, "referenced_element", "");
                XmlAttribute id_attr = _doc.CreateAttribute("id");
                id_attr.Value = relem.idName;
                ((XmlElement)r_node).SetAttributeNode(id_attr);

                XmlAttribute type_attr = _doc.CreateAttribute("type");
                type_attr.Value = relem.typeName;
                ((XmlElement)r_node).SetAttributeNode(type_attr);

                XmlAttribute descr_attr = _doc.CreateAttribute("descr");
                descr_attr.Value = relem.keyedName;
                ((XmlElement)r_node).SetAttributeNode(descr_attr);

                dnode.AppendChild(r_node);
            }
            return (XmlElement)r_node;
        }

        /// <summary>
        /// A null or blank name gives null without running a query.
        /// </summary>
        public XmlElement GetPackageNode(string pkgName)
        {
            if (pkgName == null || pkgName.Trim().Length == 0)
            {
                return null;
            }
            return (XmlElement)_doc.SelectSingleNode(String.Format("imports/package[@name='{0}']", pkgName));
        }

        public ICollection GetAllPackageNames()
        {
            ArrayList list = new ArrayList();
            XmlNodeList nl = _doc.SelectNodes("imports/package");
            foreach (XmlNode node in nl)
            {
                list.Add(node.Attributes["name"].Value);
            }
            return list;
        }

        public XmlElement GetDependsOn(XmlElement pnode, string dpkgName)
        {
            if (dpkgName == null || dpkgName.Trim().Length == 0)
            {
                return null;
            }
            return (XmlElement)pnode.SelectSingleNode(String.Format("dependson[@name='{0}']", dpkgName));
        }

        public ICollection GetAllDependsOnNames(XmlElement pnode)
        {
            if (pnode == null)
            {
                throw new ArgumentNullException();
            }
            ArrayList list = new ArrayList();
            XmlNodeList nl = pnode.SelectNodes("dependson");
            foreach (XmlNode node in nl)
            {
                list.Add(node.Attributes["name"].Value);
            }
            return list;
        }

        /// <summary>
        /// A package absent from the manifest counts as having no dependencies, so it lands in the
        /// first group of GetPackageNamesInImportOrder.
        /// </summary>
        public bool DoesDependOnOthers(string pkgName)
        {
            XmlElement pnode = GetPackageNode(pkgName);
            if (pnode == null)
            {
                return false;
            }
            return pnode.SelectNodes("dependson").Count>0;
        }

        /// <summary>
        /// Maps each dependson name of the package to its list of ExportItem; an unknown package
        /// gives an empty table.
        /// </summary>
        public Hashtable GetDependsOnInfo(string pkgName)
        {
            Hashtable htbl = new Hashtable();
            XmlElement pnode = GetPackageNode(pkgName);
            if (pnode != null)
            {
                ICollection names = GetAllDependsOnNames(pnode);
                foreach (string dpkg in names)
                {
                    XmlElement dnode = GetDependsOn(pnode, dpkg);
                    htbl.Add(dpkg, GetReferencedElements(dnode));
                }
            }
            return htbl;
        }

        /// <summary>
        /// The id and type attributes are dereferenced directly, so an entry without them throws; a
        /// missing descr becomes an empty keyed name.
        /// </summary>
        public ICollection GetReferencedElements(XmlElement dnode)
        {
            ArrayList list = new ArrayList();
            XmlNodeList node_refs = dnode.SelectNodes("referenced_element");
            foreach (XmlNode node in node_refs)
            {
                string idName = node.Attributes["id"].Value;
                string typeName = node.Attributes["type"].Value;
                string keyedName = node.Attributes.GetNamedItem("descr")==null?"":node.Attributes["descr"].Value;
                ExportItem relm = new ExportItem(keyedName, idName, typeName);
                list.Add(relm);
            }
            return list;
        }

        /// <summary>
        /// Packages without dependson entries come first, then every other imported package, each
        /// preceded by its imported dependencies. Within each stage, Hashtable enumeration order
        /// decides. E.g. A depends on B, B on C, and C on nothing: C is placed first, A pulls in B
        /// and follows it, giving C, B, A; B is later skipped.
        /// </summary>
        public ICollection GetPackageNamesInImportOrder(ICollection imported_pkgs, XmlDocument db_packages, IList warnings)
        {
            //copy imported_pkgs into the hashmap to easier manupulation
            Hashtable ipkgs = new Hashtable();
            foreach (string pkg in imported_pkgs)
            {
                ipkgs.Add(pkg, pkg);
            }

            ArrayList result = new ArrayList();

            //remove packages that do not have any dependencies
            foreach (string pkgName in ipkgs.Keys)
            {
                if (!DoesDependOnOthers(pkgName))
                {
                    result.Add(pkgName);
                }
            }
            // Removal is done in a second loop because a Hashtable cannot be changed while its
            // keys are being enumerated.
            foreach (string pkg in result)
            {
                if (ipkgs.Contains(pkg))
                {
                    ipkgs.Remove(pkg);
                }
            }

            foreach (string pkg in ipkgs.Keys)
            {
                // A package may already have been placed as another package's dependency.
                if (!result.Contains(pkg))
                {
                    XmlNodeList dnodes = GetPackageNode(pkg).SelectNodes("dependson");
                    foreach (XmlNode n in dnodes)
                    {
                        MoveToOrderedList(pkg, n.Attributes["name"].Value, ipkgs, result, db_packages, warnings);
                    }
                    result.Add(pkg);
                }
            }
            return result;
        }

        public void Save(string path)
        {
            _doc.Save(path);
        }

        /// <summary>
        /// Depth-first placement of pkg and its dependencies ahead of starting_pkg. Reaching
        /// starting_pkg, or a package still being placed, again means there is a cycle.
        /// </summary>
        private void MoveToOrderedList(string starting_pkg, string pkg, Hashtable ipkgs, ArrayList result, XmlDocument db_packages, IList warnings)
        {
            //check whether we have already processed the package

            if (result.Contains(pkg))
            {
                return;
            }

            //check that there is no circular dependencies (valid scenario anyway)
            if (pkg == starting_pkg || _pkgsInProgress.Contains(pkg))
            {
                // E.g. A depends on B and B on A: placing B from A reaches A again, so a warning
                // is logged, and B and then A are still added.
                warnings.Add(String.Format("There is a circular dependency on package '{0}'", pkg));
                return;
            }

            if (ipkgs.Contains(pkg))
            {
                // Marked while its own dependencies are placed and unmarked afterwards, so the set
                // is empty again after each top-level call that completes.
                _pkgsInProgress.Add(pkg, pkg);
                //check whether the package has its dependancies
                XmlNodeList dnodes = GetPackageNode(pkg).SelectNodes("dependson");
                foreach (XmlNode n in dnodes)
                {
                    MoveToOrderedList(starting_pkg, n.Attributes["name"].Value, ipkgs, result, db_packages, warnings);
                }
                _pkgsInProgress.Remove(pkg);

                result.Add(pkg);
            }
            else
            {
                //check whether the package is present in the database
                XmlNode pkg_in_db = db_packages.SelectSingleNode(String.Format("//Item[@type='PackageDefinition' and name='{0}']",pkg));
                // A dependency outside this import is only checked for presence in db_packages; it
                // is never added to the result.
                if (pkg_in_db==null)
                {
                    warnings.Add(String.Format("One of imported packages depends on the package '{0}' that neither imported in this session nor exists in the database", pkg));
                }
            }
        }
    }
}
