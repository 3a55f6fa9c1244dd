namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Version of the server, read from its VersionMajor and VersionServicePack variables.
    /// </summary>
    public class ArasVersion
    {
        public ArasVersion(int major, int servicePack)
        {
            Major = major;
            ServicePack = servicePack;
        }

        public int Major { get; }

        public int ServicePack { get; }
    }
}
