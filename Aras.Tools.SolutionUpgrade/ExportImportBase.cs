/*
 * Shared helpers for export and import: they find where a package's files live from its manifest
 * node, and classify package names and item types.
 */
using System;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{

    public abstract class ExportImportBase
    {
        #region Members

        /// <summary>
        /// manifest file item
        /// </summary>
        protected ManifestFile _mf;
        #endregion

        #region Utilities
        /// <summary>
        /// Resolves through the manifest held in _mf; a package missing from it throws.
        /// </summary>
        protected string GetPackagePath(string packageName, string manifestFolder)
        {
            XmlElement pnode = _mf.GetPackageNode(packageName);
            if (pnode == null)
            {
                throw new Exception(String.Format("Manifest file in folder '{0}' doesn't have a node for the package with name '{1}'",manifestFolder, packageName));
            }
            return GetPackagePath(pnode, manifestFolder);
        }

        /// <summary>
        /// An empty path means the manifest folder itself, a relative path is combined with
        /// manifestFolder, and a rooted path is kept. For a core package, each dot-separated part
        /// of its name becomes one more folder level below that path.
        /// </summary>
        public static string GetPackagePath(XmlElement packageNode, string manifestFolder)
        {
            string pkgName=packageNode.GetAttribute("name");
            string path = packageNode.GetAttribute("path");
            if (path.Trim().Length == 0)
            {
                path = ".\\";
            }
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(manifestFolder, path);
            }
            if (IsCorePackage(pkgName))
            {
                path = path + "\\" + pkgName.Replace(".", "\\");
            }
            return path;
        }

        public static bool IsCorePackage(string packageName)
        {
            return packageName.StartsWith("com.aras.innovator.") && !packageName.StartsWith("com.aras.innovator.solution.");
        }

        /// <summary>
        /// Member and Server Event are treated as not importable; every other type name is.
        /// </summary>
        public static bool IsImportableType(string tname)
        {
            return tname != "Member" && tname != "Server Event";            
        }
        #endregion
    }
}
