/*
 * Reads dependency customizations from an XML configuration loaded from a file path or a stream
 * when the object is built. Each item element gives a source type and id. Each of its child
 * elements names a dependency by type and id, and the element's own name says whether that
 * dependency is added or removed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Aras.Tools.SolutionUpgrade
{
    public class ConfigFileDependencyCustomizationProvider : IDependencyCustomizationProvider
    {
        private readonly XmlDocument configuration;

        public ConfigFileDependencyCustomizationProvider(string configFilePath)
        {
            configuration = new XmlDocument();
            configuration.Load(configFilePath);
        }

        public ConfigFileDependencyCustomizationProvider(Stream embeddedConfig)
        {
            configuration = new XmlDocument();
            configuration.Load(embeddedConfig);
        }

        public IList<DependencyCustomization> GetDependencyCustomizations()
        {
            IList<DependencyCustomization> dependencyCustomizations = new List<DependencyCustomization>();

            foreach (XmlElement itemNode in configuration.SelectNodes("//item"))
            {
                // The id and type attributes are required on item and child elements; a missing
                // one makes .Value throw NullReferenceException.
                var itemId = itemNode.Attributes["id"].Value;
                var itemType = itemNode.Attributes["type"].Value;
                
                foreach (XmlElement dependencyNode in itemNode.SelectNodes("*"))
                {
                    // The element name picks the action, compared without case, e.g.
                    // "not_depends_on" means Remove.
                    var action = ParseAction(dependencyNode.Name);
                    var dependencyId = dependencyNode.Attributes["id"].Value;
                    var dependencyType = dependencyNode.Attributes["type"].Value;

                    dependencyCustomizations.Add(new DependencyCustomization(itemType, itemId, dependencyType, dependencyId, action));
                }
            }

            return dependencyCustomizations;
        }

        private static CustomizationAction ParseAction(string action)
        {
            switch (action.ToUpperInvariant())
            {
                case "DEPENDS_ON":
                    return CustomizationAction.Add;
                case "NOT_DEPENDS_ON":
                    return CustomizationAction.Remove;
                // Any unrecognised element name is treated like depends_on.
                default:
                    return CustomizationAction.Add;
            }
        }
    }
}
