namespace Aras.Tools.SolutionUpgrade.Extensions
{
    public static class ArasVersionExtensions
    {
        /// <summary>
        /// Servers from 11 SP12 on, the ones that answer the xp- select, keep null property values apart.
        /// </summary>
        public static bool NeedToHandleNullPropertyValues(this ArasVersion version)
        {
            return !string.IsNullOrEmpty(CExportItems.GetDefaultSelectAttribute(version));
        }
    }
}
