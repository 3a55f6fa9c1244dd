/*
 * Runs the console upgrade executable end to end against databases held as XML files. Each
 * database is the seed AML from stubs/IOM with extra Item elements inserted before its closing
 * tag, and the run directory is passed as the server. Export tests describe packages with Package
 * and check the files written per element under the output folder. Import tests copy the example
 * package or write an imports.mf manifest with package folders, run the import, then reload the
 * database file to see what was added. Console deletes run.log before each call, so each log
 * assertion sees only that call's output.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>ConsoleUpgrade.exe on copies of the seed database of stubs/IOM.</summary>
    public class ConsoleUpgradeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own Run; the paths below
        /// go through its Path_, Write and Read.
        /// </summary>
        private readonly Run run = new Run();
        private static readonly string Exe = Run.Exe("Aras.Tools.SolutionUpgrade.ConsoleUpgrade", "ConsoleUpgrade.exe");

        /// <summary>
        /// Pads a short tag with zeros to the 32 characters of an item id: Id("C1") gives "C1"
        /// followed by 30 zeros. Tags of 32 characters or more come back unchanged.
        /// </summary>
        private static string Id(string name)
        {
            return name.PadRight(32, '0');
        }

        private static string Item(string type, string id, string properties)
        {
            // The first <name> value becomes keyed_name; with no <name> the match fails and
            // Groups[1].Value is an empty string.
            string name = System.Text.RegularExpressions.Regex.Match(properties, "<name>(.*?)</name>").Groups[1].Value;
            // Each item is its own config_id and has is_current 1, so a lookup by config_id finds
            // it as the current generation.
            return "<Item type='" + type + "' id='" + Id(id) + "'>" + properties + "<keyed_name>" + name + "</keyed_name><config_id>" + Id(id) + "</config_id><is_current>1</is_current></Item>";
        }

        /// <summary>A package definition with one group per element: type, id, name.</summary>
        private static string Package(string name, params string[] elements)
        {
            // The definition id comes from the name's length and last character:
            // "com.example.colors" has 18 characters and ends in 's', so its tag is "D18s". Two
            // names of equal length and last character would get the same id.
            string def = Id("D" + name.Length + name[name.Length - 1]);
            string items = Item("PackageDefinition", def, "<name>" + name + "</name>");
            // Elements come in triples of element type, id tag and element name, so i takes 0, 3,
            // 6 and so on, and also tells the groups and elements of one package apart.
            for (int i = 0; i < elements.Length; i += 3)
            {
                // Group and element tags start with the definition's first four characters, e.g.
                // "D18sG0" and "D18sE0", so two packages built here get different ids. The group
                // is named after the element type.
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

        /// <summary>
        /// Writes name.xml into the run directory from the seed file, with the items placed just
        /// before "&lt;/AML&gt;" so they become children of the root.
        /// </summary>
        private void Database(string name, string items)
        {
            string seed = File.ReadAllText(Path.Combine(Run.Root, "stubs", "IOM", "InnovatorSolutions.xml"));
            run.Write(name + ".xml", seed.Replace("</AML>", items + "</AML>"));
        }

        private string Console(string database, params string[] args)
        {
            // Without this delete, a missing or unwritten log would let Read return the log of an
            // earlier call in the same test.
            File.Delete(run.Path_("run.log"));
            // Login and password are fixed; extra arguments such as dir=, import or level= follow
            // the common ones.
            run.Start(Exe, new[] { "server=" + run.Dir, "database=" + database, "login=root", "password=secret", "log=" + run.Path_("run.log") }.Concat(args).ToArray());
            return run.Read("run.log");
        }

        /// <summary>
        /// Loads the file anew on each call, so it reflects the database after the latest run.
        /// </summary>
        private XmlDocument Db(string name)
        {
            var doc = new XmlDocument();
            doc.Load(run.Path_(name + ".xml"));
            return doc;
        }

        [Fact]
        public void UsageAndParameterErrorsExitWithOne()
        {
            // Each call either lacks a required parameter or adds an unknown one; the tool exits
            // with 1 and prints the matching message.
            Assert.Equal(1, run.Start(Exe, "server=x", "import"));
            Assert.Contains("Required Parameters", run.Output);

            Assert.Equal(1, run.Start(Exe, "server=x", "database=d", "login=l", "password=p", "colour=red"));
            Assert.Contains("unrecognized option colour", run.Output);

            Assert.Equal(1, run.Start(Exe, "database=d", "login=l", "password=p", "log=" + run.Path_("a.log")));
            Assert.Contains("Param error : server url can't be empty", run.Output);

            Assert.Equal(1, run.Start(Exe, "server=x", "database=d", "password=p", "log=" + run.Path_("a.log")));
            // The double space after "login" is part of the expected message.
            Assert.Contains("Param error : login  can't be empty", run.Output);
        }

        [Fact]
        public void ExportWritesEveryPackageElementAsAnAddOfTheItem()
        {
            // One package holding two elements: the list Colors and the ItemType Widget.
            Database("Src", Colors + Package("com.example.colors", "List", "C1", "Colors", "ItemType", "W1", "Widget"));
            // The output directory exists before the run; dir=out is given as a relative path
            // here.
            Directory.CreateDirectory(run.Path_("out"));

            string log = Console("Src", "dir=out");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("database    Src", log);
            Assert.Contains("keyed_name : Colors   type : List successfully exported", log);
            var list = new XmlDocument();
            // Output files are laid out as <last part of the package name>/Import/<type>/<element
            // name>.xml, so com.example.colors goes to colors.
            list.Load(run.Path_("out/colors/Import/List/Colors.xml"));
            Assert.Equal("add", list.SelectSingleNode("AML/Item[@id='" + Id("C1") + "']/@action").Value);
            Assert.Equal("Red", list.SelectSingleNode("AML/Item/Relationships/Item[@type='Value' and @action='add']/value").InnerText);
            // The list-typed property of Widget keeps its data_source, written with a type
            // attribute.
            Assert.Contains("<data_source type=\"List\"", run.Read("out/colors/Import/ItemType/Widget.xml"));
        }

        [Fact]
        public void ExportOfADatabaseWithoutPackagesSucceedsAndOfAMissingOneFails()
        {
            Database("Empty", "");
            // Removes every Item whose type starts with Package from the written file, those the
            // seed holds included, so the database has no package definition at all.
            run.Write("Empty.xml", System.Text.RegularExpressions.Regex.Replace(run.Read("Empty.xml"), "<Item type=\"Package\\w+\".*?</Item>", ""));
            string log = Console("Empty", "dir=" + run.Path_("out"));
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("**** There is no package definitions in the database ****", log);

            // Missing.xml is never written, so the login fails and the tool exits with 1.
            log = Console("Missing", "dir=" + run.Path_("out"));
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("faultdetail: Failed login to Innovator; original error: No file " + run.Path_("Missing.xml"), log);
        }

        [Fact]
        public void ExportRemovesReferencesToUnknownPackagesAndKeepsToTheManifest()
        {
            // Widget's color property points to the Colors list of the other package.
            Database("Src", Colors + Package("com.example.widgets", "ItemType", "W1", "Widget") + Package("com.example.colors", "List", "C1", "Colors"));
            // The manifest in the output directory names only the widgets package, so the export
            // writes only that package and removes Widget's reference to Colors, logging it.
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
            // Doc is versionable with two generations sharing config_id V1: First is not current,
            // Second is. Doc Part hangs on Doc and Doc Part Note on Doc Part, two levels down. The
            // Doc items are written without Item so is_current can be 0.
            string versions = Item("ItemType", "T1", "<name>Doc</name><is_versionable>1</is_versionable>")
                + "<Item type='Doc' id='" + Id("V1") + "'><name>First</name><config_id>" + Id("V1") + "</config_id><is_current>0</is_current></Item>"
                + "<Item type='Doc' id='" + Id("V2") + "'><name>Second</name><config_id>" + Id("V1") + "</config_id><is_current>1</is_current></Item>"
                + Item("ItemType", "T2", "<name>Doc Part</name>") + Item("RelationshipType", "T3", "<name>Doc Part</name><source_id>" + Id("T1") + "</source_id><relationship_id>" + Id("T2") + "</relationship_id>")
                + Item("ItemType", "T4", "<name>Doc Part Note</name>") + Item("RelationshipType", "T5", "<name>Doc Part Note</name><source_id>" + Id("T2") + "</source_id><relationship_id>" + Id("T4") + "</relationship_id>")
                + Item("Doc Part", "R1", "<source_id>" + Id("V2") + "</source_id><quantity>2</quantity>") + Item("Doc Part Note", "R2", "<source_id>" + Id("R1") + "</source_id><text>check</text>");
            Database("Src", versions + Package("com.example.docs", "Doc", "V1", "First"));

            // The same export runs twice: with the default level into one, with level=2 into two.
            Console("Src", "dir=" + run.Path_("one"));
            Console("Src", "dir=" + run.Path_("two"), "level=2");

            var doc = new XmlDocument();
            // The file keeps the packaged id V1 but carries the content of the current generation
            // Second and its relationship R1, while the note one level below appears only with
            // level=2.
            doc.Load(run.Path_("one/docs/Import/Doc/First.xml"));
            Assert.Equal(Id("V1"), doc.SelectSingleNode("AML/Item/@id").Value);
            Assert.Equal("Second", doc.SelectSingleNode("AML/Item/name").InnerText);
            Assert.Equal("2", doc.SelectSingleNode("AML/Item/Relationships/Item[@type='Doc Part']/quantity").InnerText);
            Assert.Null(doc.SelectSingleNode("//Item[@type='Doc Part Note']"));
            Assert.Contains("<text>check</text>", run.Read("two/docs/Import/Doc/First.xml"));
        }
    
        private static string Aml(string items)
        {
            return "<AML>" + items + "</AML>";
        }

        // The README's example package: the list Colors with a value, and the ItemType Widget whose
        // property takes its values from the list.
        private const string ListId = "C0000000000000000000000000000001", ValueId = "C0000000000000000000000000000002",
            WidgetId = "C0000000000000000000000000000003", PropertyId = "C0000000000000000000000000000004";

        /// <summary>
        /// Copies every file under the example directory into pkg with the same relative path; the
        /// remaining part starts with a separator, so the result is pkg plus that path.
        /// </summary>
        private void ExamplePackage()
        {
            string example = Path.Combine(Run.Root, "example");
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
                run.Write("pkg" + file.Substring(example.Length), File.ReadAllText(file));
        }

        private string Import(string database, params string[] args)
        {
            // Each import uses release r1 and the pkg folder; extra flags such as vlog, merge or
            // fastmode are appended.
            return Console(database, new[] { "import", "release=r1", "dir=" + run.Path_("pkg") }.Concat(args).ToArray());
        }

        private string Value(string database, string xpath)
        {
            // Returns null when no node matches, so tests can assert absence with Assert.Null.
            XmlNode node = Db(database).SelectSingleNode(xpath);
            return node == null ? null : node.InnerText;
        }

        [Fact]
        public void ImportAppliesThePackageAndRecordsItsDefinitionAndRelease()
        {
            Database("Dst", "");
            ExamplePackage();

            string log = Import("Dst", "vlog");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Red", Value("Dst", "//Item[@type='Value' and source_id='" + ListId + "']/value"));
            // The id of the first DatabaseUpgrade item is used to find its log file item, whose
            // related_id names the folder under Dst.files that holds the package log.
            string release = Db("Dst").SelectSingleNode("//Item[@type='DatabaseUpgrade']/@id").Value;
            string file = Value("Dst", "//Item[@type='DatabaseUpgradeLogFile' and source_id='" + release + "']/related_id");
            Assert.Contains("Updating com.example.colors to success release status", File.ReadAllText(run.Path_("Dst.files/" + file + "/com.example.colors_log.txt")));
            Assert.Equal(ListId, Value("Dst", "//Item[@id='" + PropertyId + "']/data_source"));
            Assert.NotNull(Value("Dst", "//Item[@type='PackageDefinition' and name='com.example.colors']/name"));
            Assert.Equal("Colors", Value("Dst", "//Item[@type='PackageElement' and element_id='" + ListId + "']/name"));
            // Counts package elements whose ids do not begin with 5EED; the test expects 7.
            Assert.Equal(7, Db("Dst").SelectNodes("//Item[@type='PackageElement' and not(starts-with(@id, '5EED'))]").Count);
            // An upgrade_status of 1 marks the package as imported successfully for release r1.
            Assert.Equal("1", Value("Dst", "//Item[@type='DatabaseUpgrade' and name='com.example.colors' and target_release='r1']/upgrade_status"));
            Assert.Equal("World", Value("Dst", "//Item[@type='Variable' and name='Logon Allowed To']/value"));
            Assert.Contains("Set \"Root\" value  for \"Logon Allowed To\" variable", log);
            Assert.Contains("Item successfully added in packdefinition  id  " + WidgetId + " type ItemType", log);
        }

        [Fact]
        public void ExportedPackageImportsIntoAFreshDatabaseAsItWas()
        {
            // A round trip: the example package is imported into A, A is exported, and the export
            // is imported into a fresh B.
            Database("A", "");
            ExamplePackage();
            Import("A");

            Console("A", "dir=" + run.Path_("out"));
            // The import reads imports.mf from its dir folder, so the example's manifest is put
            // beside the exported files.
            File.Copy(run.Path_("pkg/imports.mf"), run.Path_("out/imports.mf"));
            Database("B", "");
            Console("B", "import", "release=r1", "dir=" + run.Path_("out"));

            Assert.Equal(0, run.ExitCode);
            // Collects each 32-character id written in double quotes in the example XML files; 12
            // are expected, and each must be found in A and in B.
            var ids = Directory.GetFiles(run.Path_("pkg"), "*.xml", SearchOption.AllDirectories)
                .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), "id=\"(\\w{32})\"").Cast<System.Text.RegularExpressions.Match>());
            Assert.Equal(12, ids.Count());
            foreach (string id in ids.Select(m => m.Groups[1].Value))
            {
                XmlNode inA = Db("A").SelectSingleNode("//Item[@id='" + id + "']"), inB = Db("B").SelectSingleNode("//Item[@id='" + id + "']");
                Assert.Equal(inA.Attributes["type"].Value, inB.Attributes["type"].Value);
                // A property absent in both items gives null on both sides through ?., which
                // counts as equal.
                foreach (string property in new[] { "name", "value", "color", "source_id", "related_id", "relationship_id", "data_source", "data_type" })
                    Assert.Equal(inA.SelectSingleNode(property)?.InnerText, inB.SelectSingleNode(property)?.InnerText);
            }
            // element_id values are sorted before joining, so the order in which items appear in
            // the files does not matter.
            Assert.Equal(string.Join(",", Db("A").SelectNodes("//element_id").Cast<XmlNode>().Select(n => n.InnerText).OrderBy(n => n)),
                string.Join(",", Db("B").SelectNodes("//element_id").Cast<XmlNode>().Select(n => n.InnerText).OrderBy(n => n)));
        }

        [Fact]
        public void PackagesAreImportedInDependencyOrderWithWarnings()
        {
            Database("Dst", "");
            // a and b depend on each other, b also on a package that does not exist, c on nothing;
            // x and y form a cycle and z depends on x. Only a's dependency carries a
            // referenced_element, whose descr uses &amp; and so reads "Lists & Values".
            run.Write("pkg/imports.mf", "<imports><package name='com.example.a' path='a'><dependson name='com.example.b'>"
                + "<referenced_element id='5EED0000000000000000000000000004' type='ItemType' descr='Lists &amp; Values'/></dependson></package>"
                + "<package name='com.example.b' path='b'><dependson name='com.example.a'/><dependson name='com.example.missing'/></package>"
                + "<package name='com.example.c' path='c'/><package name='com.example.x' path='x'><dependson name='com.example.y'/></package>"
                + "<package name='com.example.y' path='y'><dependson name='com.example.x'/></package><package name='com.example.z' path='z'><dependson name='com.example.x'/></package></imports>");
            // Each package folder gets one file adding a single list.
            foreach (string p in new[] { "a", "b", "c", "x", "y", "z" })
                run.Write("pkg/" + p + "/List/" + p + ".xml", "<AML><Item type='List' id='" + Id("L" + p) + "' action='add'><name>" + p + "</name></Item></AML>");

            // The import runs twice and only the second log is checked; the count of referenced
            // elements below shows the second run did not add a duplicate.
            Import("Dst");
            string log = Import("Dst");

            Assert.Contains("There is a circular dependency on package 'com.example.a'", log);
            Assert.Contains("depends on the package 'com.example.missing' that neither imported in this session nor exists in the database", log);
            int a = log.IndexOf("Import   com.example.a"), b = log.IndexOf("Import   com.example.b"), c = log.IndexOf("Import   com.example.c");
            // c, having no dependencies, is imported first, then b, then a.
            Assert.True(c < b && b < a, log);
            Assert.Contains("There is a circular dependency on package 'com.example.x'", log);
            Assert.Equal("Lists & Values", Value("Dst", "//Item[@type='PackageReferencedElement' and element_id='5EED0000000000000000000000000004']/element_description"));
            Assert.Equal(1, Db("Dst").SelectNodes("//Item[@type='PackageReferencedElement']").Count);
            // The PackageDependsOn naming a must belong to b's package definition.
            Assert.NotNull(Value("Dst", "//Item[@type='PackageDependsOn' and name='com.example.a' and source_id=//Item[@type='PackageDefinition' and name='com.example.b']/@id]/name"));
        }

        [Fact]
        public void AnExistingItemIsSkippedWithoutMergeAndEditedWithMerge()
        {
            // The list already exists with the example's id but the name Colours.
            Database("Dst", "<Item type='List' id='" + ListId + "'><name>Colours</name></Item>");
            ExamplePackage();

            string log = Import("Dst");
            // Without merge the existing item is skipped and its name stays as it was.
            Assert.Contains("Item successfully skipped   id : " + ListId, log);
            Assert.Equal("Colours", Value("Dst", "//Item[@id='" + ListId + "']/name"));

            // With merge the item takes the package's name and its Value relationship is added.
            Import("Dst", "merge");
            Assert.Equal("Colors", Value("Dst", "//Item[@id='" + ListId + "']/name"));
            Assert.Equal("Red", Value("Dst", "//Item[@type='Value' and source_id='" + ListId + "']/value"));
        }

        [Fact]
        public void AReferenceToAnItemLaterInThePackageIsResolvedAtTheEnd()
        {
            // Part, Maker and Part Maker types, plus an existing Part named Nut with id P9 for the
            // where-based edit.
            string types = Item("ItemType", "T1", "<name>Part</name>") + Item("ItemType", "T2", "<name>Maker</name>") + Item("ItemType", "T3", "<name>Part Maker</name>") + Item("Part", "P9", "<name>Nut</name>");
            run.Write("pkg/imports.mf", "<imports><package name='com.example.parts' path='parts'/></imports>");
            // Both the new Bolt and the edit of Nut add a Part Maker pointing at Maker M1, which
            // is only added at the end of the same file, so those references have to wait until M1
            // exists.
            run.Write("pkg/parts/Part/Bolt.xml", "<AML><Item type='Part' id='" + Id("P1") + "' action='add'><name>Bolt</name><Relationships>"
                + "<Item type='Part Maker' id='" + Id("P2") + "' action='add'><related_id type='Maker'>" + Id("M1") + "</related_id></Item></Relationships></Item>"
                + "<Item type='Part' where=\"[Part].name='Nut'\" action='edit'><Relationships>"
                + "<Item type='Part Maker' id='" + Id("P3") + "' action='add'><related_id type='Maker'>" + Id("M1") + "</related_id></Item></Relationships></Item>"
                + "<Item type='Maker' id='" + Id("M1") + "' action='add'><name>Acme</name></Item></AML>");

            // Database rewrites Dst on each pass, so both modes start from the same state.
            foreach (string mode in new[] { "verbose", "fastmode" })
            {
                Database("Dst", types);
                string log = Import("Dst", mode);

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("DELAYED RESOLUTION: applying AML", log);
                Assert.Equal(Id("M1"), Value("Dst", "//Item[@type='Part Maker' and source_id='" + Id("P1") + "']/related_id"));
                Assert.Equal(Id("M1"), Value("Dst", "//Item[@type='Part Maker' and source_id='" + Id("P9") + "']/related_id"));
            }
        }

        [Fact]
        public void AFailedPackageIsRecordedAsFailedAndStopsTheRun()
        {
            Database("Dst", "");
            // good depends on bad, and bad edits a list that does not exist, so bad fails.
            run.Write("pkg/imports.mf", "<imports><package name='com.example.bad' path='bad'/><package name='com.example.good' path='good'><dependson name='com.example.bad'/></package></imports>");
            run.Write("pkg/bad/List/Bad.xml", "<AML><Item type='List' id='" + Id("B1") + "' action='edit'><name>Bad</name></Item></AML>");
            run.Write("pkg/good/List/Good.xml", "<AML><Item type='List' id='" + Id("G1") + "' action='add'><name>Good</name></Item></AML>");

            string log = Import("Dst");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Updating com.example.bad to failed release status", log);
            // A failed package gets upgrade_status 2.
            Assert.Equal("2", Value("Dst", "//Item[@type='DatabaseUpgrade' and name='com.example.bad']/upgrade_status"));
            // Only the log after the start of importing is searched, since the manifest may be
            // logged earlier; Substring throws and fails the test if the marker is missing.
            Assert.DoesNotContain("com.example.good", log.Substring(log.IndexOf("Start of importing")));
            Assert.Null(Value("Dst", "//Item[@id='" + Id("G1") + "']/name"));
        }
    
        [Fact]
        public void TheTranslatedLabelOfARelatedIdPropertyIsWrittenBySqlAndAnUntaggedOneIsSkipped()
        {
            Database("Dst", "");
            run.Write("pkg/imports.mf", "<imports><package name='com.example.kits' path='kits'/></imports>");
            // Kit has two item-typed properties, named related_id and source_id.
            run.Write("pkg/kits/ItemType/Kit.xml", "<AML><Item type='ItemType' id='" + Id("K1") + "' action='add'><name>Kit</name><Relationships>"
                + "<Item type='Property' id='" + Id("K2") + "' action='add'><name>related_id</name><data_type>item</data_type></Item>"
                + "<Item type='Property' id='" + Id("K3") + "' action='add'><name>source_id</name><data_type>item</data_type></Item></Relationships></Item></AML>");
            // The source_id property is found by id, the related_id property by a where clause;
            // both files carry lpimport labels.
            run.Write("pkg/kits/Property/source_id.xml", "<AML><Item type='Property' action='edit' id='" + Id("K3") + "' context_action='lpimport'><label xml:lang='de'>Quelle</label></Item></AML>");
            // The German label holds an apostrophe that must reach the column intact, and the
            // untagged label must not be written.
            run.Write("pkg/kits/Property/related_id.xml", "<AML><Item type='Property' action='edit' where=\"[Property].id='" + Id("K2") + "'\" context_action='lpimport'>"
                + "<label xml:lang='de'>Teil's</label><label>Part</label></Item></AML>");

            Import("Dst");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Teil's", Value("Dst", "//Item[@id='" + Id("K2") + "']/label_de"));
            Assert.Null(Value("Dst", "//Item[@id='" + Id("K2") + "']/label"));
            Assert.Equal("Quelle", Value("Dst", "//Item[@id='" + Id("K3") + "']/label_de"));
        }

        [Fact]
        public void TheCorePackagesUpgradeItemsThatExistAreAppliedBeforeAnyPackage()
        {
            Database("Dst", "");
            // The core package is imported from the pkg folder itself, its files lying under the
            // core folder below.
            run.Write("pkg/imports.mf", "<imports><package name='com.aras.innovator.core' path='.'/></imports>");
            string core = "pkg/com/aras/innovator/core/";
            foreach (string file in new[] { "Lists/DBUpgradeType", "Lists/DBUpgadeStatus", "Forms/DatabaseUpgrade", "RelationshipTypes/DatabaseUpgradePatch", "RelationshipTypes/DatabaseUpgradeLogFile" })
                run.Write(core + file + ".xml", "<AML><Item type='" + file.Split('/')[0].TrimEnd('s') + "' id='" + Id(file.Length.ToString()) + "' action='edit'><name>x</name></Item></AML>");
            // This edit targets the ItemType with id 5EED0000000000000000000000000019, which the
            // test expects to end up with the label Database Upgrade.
            run.Write(core + "ItemTypes/DatabaseUpgrade.xml", "<AML><Item type='ItemType' id='5EED0000000000000000000000000019' action='edit'><label>Database Upgrade</label></Item></AML>");
            run.Write(core + "Variables/Logon Allowed To.xml", "<AML><Item type='Variable' id='" + Id("5EED") + "' action='edit'><value>x</value></Item></AML>");
            // The package's own import fails on its first item, before its ItemTypes are applied.
            run.Write(core + "Lists/Missing.xml", "<AML><Item type='List' id='" + Id("AAA") + "' action='edit'><name>Missing</name></Item></AML>");

            Import("Dst");

            Assert.Equal(1, run.ExitCode);
            // The run fails on Missing.xml, yet the ItemType label is already set, so the upgrade
            // items ran before the package's own import.
            Assert.Equal("Database Upgrade", Value("Dst", "//Item[@id='5EED0000000000000000000000000019']/label"));
        }
    }
}
