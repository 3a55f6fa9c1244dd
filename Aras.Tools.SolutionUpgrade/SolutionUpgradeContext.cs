/*
 * Carries the settings for one upgrade run as plain read-write properties with no validation: the
 * action, server address and credentials, database, working and log paths, manifest, timeout,
 * certificate lookup fields, parallelism, languages and item-dependency options.
 */
using System;

namespace Aras.Tools.SolutionUpgrade
{
    public class SolutionUpgradeContext : ISolutionUpgradeContext
    {
        public ImportExport Action { get; set; }
        public string Url { get; set; }
        public string Password { get; set; }
        public string DataBase { get; set; }
        public string UserName { get; set; }
        public string WorkingDirectory { get; set; }
        public bool Verbose { get; set; }
        public string LogFilePath { get; set; }
        public string ManifestFile { get; set; }
        public int Timeout { get; set; }
        public string LPPath { get; set; }
        public string LPPackage { get; set; }
        public bool LPDebug { get; set; }
        public string CertificateStoreLocation { get; set; }
        public string CertificateStoreName { get; set; }
        public string CertificateFindType { get; set; }
        public string CertificateFindValue { get; set; }
        public bool CertificateValidOnly { get; set; }
        /// <summary>
        /// Starts at -1 unless a caller assigns it. Every other property starts at its type's
        /// default: null, false or zero.
        /// </summary>
        public int MaxParallelism { get; set; } = -1;
        public string[] Languages { get; set; }
        public bool UseItemDependencyResolution { get; set; }
        public string ItemDependencyConfig { get; set; }
    }
}
