/*
 * Holds an AML string for later application, together with the type and id of its parent item.
 */
namespace Aras.Tools.SolutionUpgrade
{
    internal class DelayedAml
    {
        public string Aml { get; set; }

        public Parent ParentInfo { get; set; }

        public DelayedAml(string aml, Parent? parentInfo = null)
        {
            Aml = aml;
            // Without a parent, a Parent with null Type and Id is stored.
            ParentInfo = parentInfo ?? new Parent();
        }

        internal struct Parent
        {
            public string Type { get; set; }

            public string Id { get; set; }

            public Parent(string type = null, string id = null)
            {
                Type = type;
                Id = id;
            }
        }
    }
}
