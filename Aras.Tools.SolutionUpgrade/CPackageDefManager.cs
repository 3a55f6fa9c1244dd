/*
 * Keeps one solution's package definition in the database in step with an import. The constructor
 * finds the current PackageDefinition by name, optionally after loading the package meta items and
 * creating it, and keeps its id as source_id for later requests. addElement2Group files elements
 * into named PackageGroups, creating a group on first use. FindReferencedElements and
 * AddDependencyInfo read and write PackageDependsOn records and their PackageReferencedElement
 * children. A CItemException with fault code 0 from applyAML leads to an add; other faults are
 * rethrown, often with text appended to faultdetail.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;

namespace Aras.Tools.SolutionUpgrade
{
    public class CPackageDefManager
    {
        /// <summary>
        /// Order matters here. ImportMetaFile records the name of each form it replaces, and only a
        /// non-Form file with one of those names that comes later is re-applied as an edit; a
        /// non-Form file listed before its form would not be.
        /// </summary>
        private static string[] meta_files = {
                                          "PackageDefinitionForm.xml",
                                          "PackageGroupForm.xml",
                                          "PackageElementForm.xml",
                                          "PackageDependsOnForm.xml",
                                          "PackageReferencedElementForm.xml",
                                          
                                          "PackageDefinition.xml",
                                          "PackageGroup.xml",
                                          "PackageElement.xml",
                                          "PackageDependsOn.xml",
                                          "PackageReferencedElement.xml"
                                      };
        
        private CItemHelper itemHelper;
        private string strSolName=string.Empty;
        private string strGroupName = string.Empty;
        /// <summary>
        /// Id of the current PackageDefinition, set by InitSolution in the constructor; groups and
        /// dependencies use it as source_id.
        /// </summary>
        private string strIdSol=string.Empty;
        /// <summary>
        /// Id of the group chosen by the last InitGroup call; addElement2Group compares against it
        /// and writes it as source_id.
        /// </summary>
        private string strIdCurrentGroup=string.Empty;
        /// <summary>
        /// Names of forms that ImportMetaFile deleted and re-added; a same-named non-Form meta item
        /// that already exists is re-applied when its name is here.
        /// </summary>
        private System.Collections.Hashtable m_need_reload = new Hashtable();

        #region Constructor

        public CPackageDefManager(CItemHelper ih, string pkgName, bool doCreate)
        {
            itemHelper = ih;
            strSolName = pkgName;
            // With doCreate, the meta items are imported first and a missing definition is
            // created. Without it, a missing definition makes InitSolution throw.
            if (doCreate)
            {
                AddPackageMeta();
            }
            InitSolution(doCreate);
        }
        #endregion

        /// <summary>
        /// Returns false when an element with this id already exists in the current group with the
        /// same type, and true after adding one. The lookup is not limited to this package, so a
        /// match in another group or of another type throws fault -2.
        /// </summary>
        public bool addElement2Group(string keyedName, string type, string label, string id)
        {
            InitGroup(label);
            try
            {
                XmlDocument check=itemHelper.applyAML("<Item type='PackageElement' select='id, source_id, element_type' action='get'><element_id>"+id+"</element_id></Item>");
                string s_id = check.SelectSingleNode("//Item/source_id").InnerText;
                string tname = check.SelectSingleNode("//Item/element_type").InnerText;
                if (s_id != strIdCurrentGroup || tname != type)
                {
                    throw new CItemException(-2, "Duplicate package element",
                                             String.Format("The package '{0}' already contains the PackageElement with id='{1}' but of different type: DB - type='{2}', group_id='{3}';   being imported - type='{4}', group_id='{5}'",
                                                     strSolName, id, tname, s_id, type, strIdCurrentGroup), null);

                }
                return false;
            }
            catch(CItemException ex)
            {
                // The -2 thrown above also lands here and is rethrown unchanged; only fault code 0
                // from the lookup leads to the add.
                if (ex.faultcode == 0)
                {
                    XmlDocument doc = new XmlDocument();
                    // The request is built as a DOM and filled through InnerText, so the keyed
                    // name and the other values are XML-escaped.
                    doc.LoadXml("<Item type='PackageElement' action='add' doGetItem='0'><source_id /><element_id /><element_type /><name /></Item>");
                    XmlNode node = doc.SelectSingleNode("/Item[@type='PackageElement']");
                    node.SelectSingleNode("source_id").InnerText = strIdCurrentGroup;
                    node.SelectSingleNode("element_id").InnerText = id;
                    node.SelectSingleNode("element_type").InnerText = type;
                    node.SelectSingleNode("name").InnerText = keyedName;
                    itemHelper.applyAML(doc.OuterXml);                
                } else {
                    throw ex;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the PackageDependsOn named depPkg under this solution, one level deep, and returns
        /// its PackageReferencedElement children as ExportItem objects, with an empty description
        /// when none is set. A missing element_id or element_type throws fault -1, which the first
        /// catch extends with the package name. Fault 0 yields an empty list, and any other
        /// exception is wrapped as a CItemException.
        /// </summary>
        public ICollection FindReferencedElements(string depPkg)
        {
            string strAml = String.Format(
                          "<Item type='PackageDependsOn' levels='1' configPath='.|PackageReferencedElement' select='id|element_id,element_type,element_description' action='get'>"
                        + "<name>{0}</name><source_id>{1}</source_id></Item>"
                                , depPkg, strIdSol);
            ArrayList result_list = new ArrayList();
            try
            {
                XmlDocument doc = itemHelper.applyAML(strAml);
                XmlNodeList res_refs = doc.SelectNodes("//Item[@type='PackageReferencedElement']");
                foreach(XmlNode node in res_refs) {
                    XmlNode n_id = node.SelectSingleNode("element_id");
                    if (n_id==null || n_id.InnerText.Trim().Length==0)
                    {
                        throw new CItemException(-1, "", "Referenced element doesn't have 'element_id' set", null);
                    }
                    XmlNode n_type = node.SelectSingleNode("element_type");
                    if (n_type == null || n_type.InnerText.Trim().Length == 0)
                    {
                        throw new CItemException(-1, "", "Referenced element doesn't have 'element_type' set", null);
                    }
                    XmlNode n_descr = node.SelectSingleNode("element_description");
                    string descr = (n_descr == null || n_descr.InnerText.Trim().Length==0)? "" : n_descr.InnerText;
                    ExportItem item = new ExportItem(descr, n_id.InnerText, n_type.InnerText);
                    result_list.Add(item);
                }
            }
            catch(CItemException ex) {
                if (ex.faultcode != 0)
                {
                    ex.faultdetail += String.Format(" Failed to find referenced elements for package '{0}'", strSolName);
                    throw ex;
                }                
            } catch (Exception ex)
            {
                throw new CItemException(-1, ex.StackTrace, String.Format("{0}; Failed to find referenced elements for package '{1}'",ex.Message,strSolName), ex);
            }
            return result_list;
        }

        /// <summary>
        /// This functions constructs all the dependency info (present in the 'dinfo') inside database.
        /// (it adds a new PackageDependsOn for each key in the dinfo and related referenced elements for
        /// each value in the dinfo)
        /// </summary>
        public void AddDependencyInfo(Hashtable dinfo, IList warnings)
        {
            // dinfo maps a package name to an ICollection of ExportItem, as
            // ManifestFile.GetDependsOnInfo builds it. A null or empty collection still gets its
            // PackageDependsOn record, but no referenced elements.
            foreach (string d_pkgName in dinfo.Keys)
            {
                string pui_id = _addDependsOn(d_pkgName);
                ICollection relms = (ICollection)dinfo[d_pkgName];
                if (relms != null && relms.Count>0)
                {
                    _addReferencedElements(pui_id, relms, warnings);
                }
            }
        }

        /// <summary>
        /// Sets strIdCurrentGroup to the id of the group with this name in the current solution.
        /// When the lookup throws any CItemException the group is added, and only then is true
        /// returned. A failed add, or a reply without an id node, ends up as a CItemException with
        /// text appended.
        /// </summary>
        private bool InitGroup(string groupName)
        {
            bool bNeedInit = false;
            try
            {
                XmlDocument doc = null;
                try
                {
                    doc = itemHelper.applyAML("<Item type='PackageGroup' select='id' action='get'><name>" + groupName + "</name><source_id>" + strIdSol + "</source_id></Item>");
                } 
                catch(CItemException)
                {
                    string strAml = "<Item type='PackageGroup'  action='add'><name>" + groupName + "</name><source_id>" + strIdSol + "</source_id></Item>";
                    doc = itemHelper.applyAML(strAml);
                    bNeedInit = true;
                }
                XmlNode node = doc.SelectSingleNode(".//id");
                strIdCurrentGroup = node.InnerText;
            }
            catch (CItemException ex)
            {
                ex.faultdetail += " Can init group in PackageDefinition.";
                throw ex;
            }
            catch (Exception ex)
            {
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Can init group in PackageDefinition.", ex);
            }

            return bNeedInit;
        }

        /// <summary>
        /// Looks up the current generation of the PackageDefinition named strSolName and stores its
        /// id in strIdSol; returns true when the definition had to be added.
        /// </summary>
        private bool InitSolution(bool bCreate)
        {
            bool needInit = false;
            try
            {
                XmlDocument doc = null;
                try
                {
                    doc = itemHelper.applyAML("<Item type='PackageDefinition' select='id,name,generation' action='get'><name>" + strSolName + "</name><is_current>1</is_current></Item>");
                } 
                catch (CItemException ex)
                {
                    // Only a fault-0 lookup with bCreate adds the definition. Any other fault, or
                    // a missing definition without bCreate, is rethrown and gets the solution name
                    // appended by the outer catch.
                    if (ex.faultcode == 0 && bCreate)
                    {
                        string strAml = "<Item type='PackageDefinition' action='add'><name>" + strSolName + "</name></Item>";
                        doc = itemHelper.applyAML(strAml);
                        needInit = true;
                    }
                    else
                    {
                        throw ex;
                    }
                }
                // The replies of the get and the add are both read the same way here.
                XmlNode node = doc.SelectSingleNode(".//Item[@type='PackageDefinition']/id");
                strIdSol = node.InnerText;
            }
            catch (CItemException ex)
            {
                ex.faultdetail = ex.faultdetail + " Fails to init solution to PackageDefinition: " + strSolName;
                throw ex;
            }
            catch (Exception ex)
            {
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Fails to init solution to PackageDefinition: " + strSolName, ex);
            }
            return needInit;
        }

        private void AddPackageMeta()
        {
            foreach (string fname in meta_files)
            {
                ImportMetaFile(fname);
            }

        }

        /// <summary>
        /// Loads one embedded AML file whose first Item gives id, type and name. If no item has
        /// that id yet, it is added; for a Form, an existing form with the same name under another
        /// id is first deleted with its View rows, and its name is recorded. If the id exists, the
        /// file is re-applied, with adds turned into edits, only for a non-Form item whose name was
        /// recorded.
        /// </summary>
        private void ImportMetaFile(string fname)
        {
            XmlDocument doc = new XmlDocument();
            string id, type, name;
            try
            {
                Stream strm=CItemHelper.GetStreamOfEmbResFile(fname);
                StreamReader sr = new StreamReader(strm);
                doc.LoadXml(sr.ReadToEnd());
                sr.Close();
            
                XmlNode node = doc.SelectSingleNode("AML/Item");
                id = node.Attributes["id"].Value;
                type = node.Attributes["type"].Value;
                name = node.SelectSingleNode("name").InnerText;
            }
            catch (IOException ex)
            {
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Unable to load " + fname, ex);
            }
            catch (XmlException ex)
            {
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Unable to load " + fname, ex);
            }
            if (!itemHelper.ItemExistById(id, type))
            {
                if (type == "Form")
                {
                    string existing_id = GetIdByName(type, name);
                    if (existing_id != null)
                    {
                        DeleteForm(existing_id);
                        m_need_reload.Add(name, name);
                    }
                }
                itemHelper.applyAML(doc.OuterXml);
            }
            else
            {
                if (type != "Form" && m_need_reload.Contains(name))
                {
                    itemHelper.applyAML(ReplaceAddOnEdit(doc));
                }
            }
        }

        /// <summary>
        /// Returns the id of the first item of strType named strName, or null when the get throws a
        /// CItemException.
        /// </summary>
        private string GetIdByName(string strType, string strName)
        {
            try
            {
                string strAml = "<Item action='get' type='" + strType + "' select='id'><name>" + strName + "</name></Item>";
                XmlDocument doc = itemHelper.applyAML(strAml);
                return doc.SelectSingleNode("//Item/id").InnerText;
            }
            catch (CItemException)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the View rows whose related_id is the form, then the form itself, in one AML
        /// request.
        /// </summary>
        private void DeleteForm(string id)
        {
            string strAml = "<Item type='View' action='delete' where=\"related_id='" + id + "'\" />"
                + "<Item type='Form' action='delete' id='" + id + "' />";
            itemHelper.applyAML(strAml);

        }

        /// <summary>
        /// Every Item with action='add' in the document that doesItemAlreadyExist reports as
        /// present gets action='edit'; SetNamedItem replaces the existing attribute. The document
        /// is changed in place and returned as a string.
        /// </summary>
        private string ReplaceAddOnEdit(XmlDocument doc)
        {
            XmlNodeList addNods = doc.SelectNodes("//Item[@action='add']");
            foreach (XmlNode add_node in addNods)
            {
                if (itemHelper.doesItemAlreadyExist(add_node, null))
                {
                    XmlAttribute attr_edit=doc.CreateAttribute("action");
                    attr_edit.Value = "edit";
                    add_node.Attributes.SetNamedItem(attr_edit);
                }
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// This function just creates a new "PackageDependsOn" object in the "Innovator" database and returns its "id"
        /// </summary>
        /// <param name="dpkg">package name to add</param>
        /// <returns>id of the PackageDependsOn item</returns>
        private string _addDependsOn(string dpkg)
        {
            // The lookup comes first, so a repeated call reuses the existing record. Only fault 0
            // leads to the add, and other faults propagate; both replies are read at the same
            // XPath.
            string aml = String.Format("<Item type='PackageDependsOn' select='id' action='get'>"
                             + "<name>{0}</name><source_id>{1}</source_id></Item>"
                                , dpkg, strIdSol);
            XmlDocument depOnDoc = null;
            try
            {
                depOnDoc = itemHelper.applyAML(aml);
            }
            catch (CItemException ex)
            {
                if (ex.faultcode == 0)
                {
                    aml = String.Format("<Item type='PackageDependsOn' action='add' doGetItem='0'>"
                            + "<name>{0}</name><source_id>{1}</source_id></Item>"
                                    , dpkg, strIdSol);
                    depOnDoc = itemHelper.applyAML(aml);
                } else {
                    throw;
                }
            }

            if (depOnDoc==null) return "";
            return depOnDoc.SelectSingleNode("//Item[@type='PackageDependsOn']").Attributes["id"].Value;
        }

        /// <summary>
        /// This function creates a new "PackageReferencedElement" object in the "Innovator" database
        /// for each element in relems that exists in the database
        /// </summary>
        private void _addReferencedElements(string dep_id, ICollection relems, IList warnings)
        {
            string aml;
            foreach (ExportItem  relm in relems)
            {
                // Elements absent from this database are skipped with a warning instead of failing
                // the import.
                if (!itemHelper.ItemExistById(relm.idName, relm.typeName))
                {
                    warnings.Add(String.Format(
                                    "Item of type '{0}' with id '{1}' is not added as a referenced element for package '{2}'"
                                    + " because the item was not found in the target database"
                                            , relm.typeName, relm.idName, strSolName));
                    continue;
                }
                // The lookup is by element_id within the dependency; only a not-found fault leads
                // to an add.
                aml = String.Format("<Item type='PackageReferencedElement' action='get' select='id'>"
                                     + "<element_id>{0}</element_id><source_id>{1}</source_id></Item>"
                              ,relm.idName, dep_id);
                try{
                    itemHelper.applyAML(aml);
                }
                catch (CItemException ex)
                {
                    if (ex.faultcode == 0)
                    {
                        // Only the description is escaped; the ids are inserted as they are.
                        aml = String.Format("<Item type='PackageReferencedElement' action='add' doGetItem='0'>"
                                        + "<element_id>{0}</element_id><element_type>{1}</element_type><element_description>{2}</element_description>"
                                        + "<source_id>{3}</source_id></Item>"
                                      , relm.idName, relm.typeName, System.Security.SecurityElement.Escape(relm.keyedName), dep_id);
                        itemHelper.applyAML(aml);
                    } else {
                        throw ex;
                    }
                }
            }
        }
    }
}
