/*
 * Immutable record that pairs a source item key with a dependency key and an action; both keys are
 * (type, id) tuples built from the constructor arguments.
 */
using System;

namespace Aras.Tools.SolutionUpgrade
{
    public class DependencyCustomization
    {
        public (string type, string id) SourceKey { get; }

        public (string type, string id) DependencyKey { get; }

        public CustomizationAction Action { get; }

        public DependencyCustomization(string sourceItemType, string sourceItemId, string dependencyItemType, string dependencyItemId, CustomizationAction action)
        {
            SourceKey = (sourceItemType, sourceItemId);
            DependencyKey = (dependencyItemType, dependencyItemId);
            Action = action;
        }
    }
}
