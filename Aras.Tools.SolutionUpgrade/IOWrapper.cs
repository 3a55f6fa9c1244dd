using System.IO;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    public interface IIOWrapper
    {
        bool DirectoryExists(string path);

        void DirectoryCreateDirectory(string path);

        void XmlDocumentSaveWithSettings(XmlDocument document, string path, XmlWriterSettings settings);
    }

    /// <summary>
    /// File system calls of the export, on the local disk.
    /// </summary>
    public class IOWrapper : IIOWrapper
    {
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void DirectoryCreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Without settings the document is written indented, with no XML declaration: the import joins
        /// the files of a package into one document.
        /// </summary>
        public void XmlDocumentSaveWithSettings(XmlDocument document, string path, XmlWriterSettings settings)
        {
            using (XmlWriter writer = XmlWriter.Create(path, settings ?? new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                document.Save(writer);
            }
        }
    }
}
