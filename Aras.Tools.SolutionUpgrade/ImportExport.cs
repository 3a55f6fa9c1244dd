namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// What a run does: import packages, export them, or export their language resources.
    /// </summary>
    public enum ImportExport
    {
        Import,
        Export,
        ExportLanguageResourcesOnly,
        ExportMetadataWithLanguageResources
    }
}
