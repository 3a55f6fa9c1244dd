namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Why a reference was removed on export: its item's type, or the item itself, belongs to an
    /// unknown package.
    /// </summary>
    public enum RemovedRefReason
    {
        RRR_Type,
        RRR_Item
    }
}
