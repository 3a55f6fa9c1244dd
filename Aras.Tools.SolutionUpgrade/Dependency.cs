/*
 * Identifies a dependency by its (type, id) key. Equality and hashing use only that key, so two
 * dependencies with the same key match even when their referenced items differ.
 */
using Aras.Tools.SolutionUpgrade.Extensions;
using System;

namespace Aras.Tools.SolutionUpgrade
{
    public class Dependency
    {
        public ReferencedItem ReferencedItem { get; }

        /// <summary>
        /// A dependency without a referenced item counts as custom, and its strength falls back to
        /// Mandatory.
        /// </summary>
        public bool IsCustom => this.ReferencedItem == null;

        public ReferenceStrength Strength => ReferencedItem?.ReferenceStrength ?? ReferenceStrength.Mandatory;

        public (string type, string id) Key { get; }

        public Dependency((string type, string id) key, ReferencedItem referencedItem)
        {
            this.Key = key;
            this.ReferencedItem = referencedItem;
        }

        public override bool Equals(object obj)
        {
            if (obj is Dependency dependency)
                return this.Key.Equals(dependency.Key);

            return false;
        }

        public override int GetHashCode()
        {
            return this.Key.GetHashCode();
        }
    }
}
