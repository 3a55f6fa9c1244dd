/*
 * Attaches a log file to an existing item on the server. One AML request adds a
 * DatabaseUpgradeLogFile relationship under the given item, with a new File item as its related
 * item. The physical file is attached to that File, and the whole request is applied at once. A
 * bad path or a server error comes back as CItemException.
 */
using System;
using System.IO;
using Aras.IOM;

namespace Aras.Tools.SolutionUpgrade
{
    public class CFileLoader
    {
        private CItemHelper reqHelper;
        public CFileLoader(CItemHelper itemHelper)
        {
            reqHelper=itemHelper;
        }

        public void AttachLogFile(string strIdOfItem, string strPath2File)
        {
            string strFileName;
            // Only the file name is taken here; the file content is read later by
            // attachPhysicalFile.
            try
            {
                FileInfo fInfo = new FileInfo(strPath2File);
                strFileName = fInfo.Name;
            }
            catch (Exception ex)
            {
                string strFailure = string.Format("Could not find log file with path '{0}'", strPath2File);
                throw new CItemException(-1, ex.StackTrace, ex.Message + strFailure, ex);
            }

            string strAml = "<Item type='DatabaseUpgradeLogFile' action='add'>" +
                "<source_id>" + strIdOfItem + "</source_id>" +
                "<related_id>" +
                "<Item type='File' id='" + reqHelper.Inn.getNewID() + "' action='add'>" +
                "<filename>" + System.Security.SecurityElement.Escape(strFileName) + "</filename>" + "</Item></related_id></Item>";

            // The file must be attached to the related File item before apply(), so that it goes
            // with the same request that creates the relationship.
            Item item2Add = reqHelper.Inn.newItem();
            item2Add.loadAML(strAml);
            Item relatedFile = item2Add.getRelatedItem();

            relatedFile.attachPhysicalFile(strPath2File);

            Item result = item2Add.apply();

            // Server errors become CItemException with code -90, carrying the error string and
            // detail.
            if (result.isError())
            {
                throw new CItemException(-90,
                                         result.getErrorString(),
                                         result.getErrorDetail(),
                                         null);
            }

        }
    }
}
