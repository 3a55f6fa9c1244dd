/*
 * Looks up message text by key, optionally with string arguments.
 */
namespace Aras.Tools.SolutionUpgrade
{
    public interface IResourceManager
    {
        string GetMessage(string key);

        string GetMessage(string key, params string[] args);
    }
}
