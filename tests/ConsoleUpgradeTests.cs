using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>ConsoleUpgrade.exe (001/) on copies of the seed database of stubs/IOM.</summary>
    public class ConsoleUpgradeTests
    {
        private readonly Run run = new Run();
        private static readonly string Exe = Run.Exe("001_ArasToolsSolutionUpgradeConsoleU", "ConsoleUpgrade.exe");

        private static string Id(string name)
        {
            return name.PadRight(32, '0');
        }

        private static string Item(string type, string id, string properties)
        {
            string name = System.Text.RegularExpressions.Regex.Match(properties, "<name>(.*?)</name>").Groups[1].Value;
            return "<Item type='" + type + "' id='" + Id(id) + "'>" + properties + "<keyed_name>" + name + "</keyed_name><config_id>" + Id(id) + "</config_id><is_current>1</is_current></Item>";
        }

        /// <summary>A package definition with one group per element: type, id, name.</summary>
        private static string Package(string name, params string[] elements)
        {
            string def = Id("D" + name.Length + name[name.Length - 1]);
            string items = Item("PackageDefinition", def, "<name>" + name + "</name>");
            for (int i = 0; i < elements.Length; i += 3)
            {
                string group = def.Substring(0, 4) + "G" + i;
                items += Item("PackageGroup", group, "<source_id>" + def + "</source_id><name>" + elements[i] + "</name>")
                    + Item("PackageElement", def.Substring(0, 4) + "E" + i, "<source_id>" + Id(group) + "</source_id><element_id>" + Id(elements[i + 1])
                    + "</element_id><element_type>" + elements[i] + "</element_type><name>" + elements[i + 2] + "</name>");
            }
            return items;
        }

        // A list with a value, and an ItemType whose property takes its values from the list.
        private static readonly string Colors = Item("List", "C1", "<name>Colors</name>") + Item("Value", "C2", "<source_id>" + Id("C1") + "</source_id><value>Red</value>")
            + Item("ItemType", "W1", "<name>Widget</name><is_versionable>0</is_versionable>")
            + Item("Property", "W2", "<source_id>" + Id("W1") + "</source_id><name>color</name><data_type>list</data_type><data_source>" + Id("C1") + "</data_source>");

        private void Database(string name, string items)
        {
            string seed = File.ReadAllText(Path.Combine(Run.Root, "stubs", "IOM", "InnovatorSolutions.xml"));
            run.Write(name + ".xml", seed.Replace("</AML>", items + "</AML>"));
        }

        private string Console(string database, params string[] args)
        {
            File.Delete(run.Path_("run.log"));
            run.Start(Exe, new[] { "server=" + run.Dir, "database=" + database, "login=root", "password=secret", "log=" + run.Path_("run.log") }.Concat(args).ToArray());
            return run.Read("run.log");
        }

        private XmlDocument Db(string name)
        {
            var doc = new XmlDocument();
            doc.Load(run.Path_(name + ".xml"));
            return doc;
        }

        [Fact]
        public void UsageAndParameterErrorsExitWithOne()
        {
            Assert.Equal(1, run.Start(Exe, "server=x", "import"));
            Assert.Contains("Required Parameters", run.Output);

            Assert.Equal(1, run.Start(Exe, "server=x", "database=d", "login=l", "password=p", "colour=red"));
            Assert.Contains("unrecognized option colour", run.Output);

            Assert.Equal(1, run.Start(Exe, "database=d", "login=l", "password=p", "log=" + run.Path_("a.log")));
            Assert.Contains("Param error : server url can't be empty", run.Output);

            Assert.Equal(1, run.Start(Exe, "server=x", "database=d", "password=p", "log=" + run.Path_("a.log")));
            Assert.Contains("Param error : login  can't be empty", run.Output);
        }

        [Fact]
        public void ExportWritesEveryPackageElementAsAnAddOfTheItem()
        {
            Database("Src", Colors + Package("com.example.colors", "List", "C1", "Colors", "ItemType", "W1", "Widget"));

            string log = Console("Src", "dir=" + run.Path_("out"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("database    Src", log);
            Assert.Contains("keyed_name : Colors   type : List successfully exported", log);
            var list = new XmlDocument();
            list.Load(run.Path_("out/colors/Import/List/Colors.xml"));
            Assert.Equal("add", list.SelectSingleNode("AML/Item[@id='" + Id("C1") + "']/@action").Value);
            Assert.Equal("Red", list.SelectSingleNode("AML/Item/Relationships/Item[@type='Value' and @action='add']/value").InnerText);
            Assert.Contains("<data_source type=\"List\"", run.Read("out/colors/Import/ItemType/Widget.xml"));
        }

        [Fact]
        public void ExportOfADatabaseWithoutPackagesLogsItAndSucceeds()
        {
            Database("Empty", "");
            string log = Console("Empty", "dir=" + run.Path_("out"));
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("**** There is no package definitions in the database ****", log);
        }

        [Fact]
        public void ExportRemovesReferencesToUnknownPackagesAndKeepsToTheManifest()
        {
            Database("Src", Colors + Package("com.example.widgets", "ItemType", "W1", "Widget") + Package("com.example.colors", "List", "C1", "Colors"));
            run.Write("out/imports.mf", "<imports><package name='com.example.widgets' path='widgets\\Import'/></imports>");

            string log = Console("Src", "dir=" + run.Path_("out"));

            Assert.Contains("--- REMOVED REFERENCE ---", log);
            Assert.Contains("To:\tList 'Colors' (" + Id("C1") + ")", log);
            Assert.DoesNotContain("data_source", run.Read("out/widgets/Import/ItemType/Widget.xml"));
            Assert.False(Directory.Exists(run.Path_("out/colors")));
        }

        [Fact]
        public void ExportTakesTheCurrentGenerationByConfigIdAndRelationshipsToTheLevel()
        {
            string versions = Item("ItemType", "T1", "<name>Doc</name><is_versionable>1</is_versionable>")
                + "<Item type='Doc' id='" + Id("V1") + "'><name>First</name><config_id>" + Id("V1") + "</config_id><is_current>0</is_current></Item>"
                + "<Item type='Doc' id='" + Id("V2") + "'><name>Second</name><config_id>" + Id("V1") + "</config_id><is_current>1</is_current></Item>"
                + Item("ItemType", "T2", "<name>Doc Part</name>") + Item("RelationshipType", "T3", "<name>Doc Part</name><source_id>" + Id("T1") + "</source_id><relationship_id>" + Id("T2") + "</relationship_id>")
                + Item("ItemType", "T4", "<name>Doc Part Note</name>") + Item("RelationshipType", "T5", "<name>Doc Part Note</name><source_id>" + Id("T2") + "</source_id><relationship_id>" + Id("T4") + "</relationship_id>")
                + Item("Doc Part", "R1", "<source_id>" + Id("V2") + "</source_id><quantity>2</quantity>") + Item("Doc Part Note", "R2", "<source_id>" + Id("R1") + "</source_id><text>check</text>");
            Database("Src", versions + Package("com.example.docs", "Doc", "V1", "First"));

            Console("Src", "dir=" + run.Path_("one"));
            Console("Src", "dir=" + run.Path_("two"), "level=2");

            var doc = new XmlDocument();
            doc.Load(run.Path_("one/docs/Import/Doc/First.xml"));
            Assert.Equal(Id("V1"), doc.SelectSingleNode("AML/Item/@id").Value);
            Assert.Equal("Second", doc.SelectSingleNode("AML/Item/name").InnerText);
            Assert.Equal("2", doc.SelectSingleNode("AML/Item/Relationships/Item[@type='Doc Part']/quantity").InnerText);
            Assert.Null(doc.SelectSingleNode("//Item[@type='Doc Part Note']"));
            Assert.Contains("<text>check</text>", run.Read("two/docs/Import/Doc/First.xml"));
        }
    }
}
