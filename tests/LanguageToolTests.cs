/*
 * Runs LanguageTool.exe against a SQLite database built from stubs/SqlServer/seed.sql. The
 * constructor runs once per test under xUnit, so every test starts from the seed data. Tool writes
 * the given XML into config.xml, runs the tool with a fixed folder, log file and database, and
 * returns the log; tests then read the files in data or query PART columns. Export writes
 * per-language attributes per multilingual property, and import reads that form or spreadsheet XML
 * back into the language columns.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>LanguageTool.exe on a SQLite database made from stubs/SqlServer/seed.sql.</summary>
    public class LanguageToolTests
    {
        private readonly Run run = new Run();
        private static readonly string Exe = Run.Exe("Aras.Tools.I18N.ExpImpMLData", "LanguageTool.exe");

        public LanguageToolTests()
        {
            run.Sql(File.ReadAllText(Path.Combine(Run.Root, "stubs", "SqlServer", "seed.sql")));
        }

        private string Tool(string mode, string config)
        {
            run.Write("config.xml", "<config>" + config + "</config>");
            run.Start(Exe, mode, "-config_file:config.xml", "-folder:data", "-log_file:tool.log", "-server:.", "-db:I18N", "-log_level:high");
            return run.Read("tool.log");
        }

        private object Column(string column, string id)
        {
            // Returns DBNull.Value when the column is NULL, which one test checks.
            return run.Sql("SELECT " + column + " FROM PART WHERE ID = '" + id + "'");
        }

        [Fact]
        public void ExportWritesItemsByPackageWithAValuePerLanguage()
        {
            // Makes property P4 ml_string and adds a Method with English and German names, plus a
            // package element for it.
            run.Sql("UPDATE PROPERTY SET DATA_TYPE = 'ml_string' WHERE ID = 'P4'; ALTER TABLE METHOD ADD NAME_EN TEXT; ALTER TABLE METHOD ADD NAME_DE TEXT;"
                + "INSERT INTO METHOD VALUES ('M1', 'M', 'Run', 1, 'Run', 'Run', 'Laufen'); INSERT INTO PACKAGEELEMENT VALUES ('PE2', 'PG1', 'M', 'Method', 'Run')");
            string log = Tool("-export", "<languages list='en, de'/><itemtype name='Part'><properties list='name, description'/>"
                + "<where>is_current = 1</where></itemtype><itemtype name='Method'/><packages list='com.example.fasteners'/>");

            Assert.Contains("Export completed successfully.", log);
            // Newlines and double spaces are removed before comparing. Only P-100 stays in
            // Part.xml; the packaged item with config_id B goes to the package folder, and the
            // non-current "Nut (old)" is left out by the where clause. A language with no value is
            // written as an empty attribute.
            Assert.Equal("<export><Item keyed_name=\"P-100\" config_id=\"A\"><property __name=\"name\" de=\"Bolzen\" en=\"Bolt\" />"
                + "<property __name=\"description\" de=\"\" en=\"A bolt\" /></Item></export>",
                run.Read("data/Part.xml").Replace("\n", "").Replace("  ", ""));
            string package = run.Read("data/com.example.fasteners/Part.xml");
            Assert.Contains("config_id=\"B\"", package);
            Assert.Contains("en=\"Nut\"", package);
            Assert.DoesNotContain("Nut (old)", package);
            Assert.DoesNotContain("Laufen", package);
            Assert.DoesNotContain("Nut", run.Read("data/com.example.fasteners/Method.xml"));
        }

        [Fact]
        public void ExportLogsPropertiesAndItemTypesThatAreNotMultilingual()
        {
            // item_number is not multilingual and Method has no multilingual property, so both are
            // logged and Method gets no file.
            string log = Tool("-export", "<languages list='de'/><itemtype name='Part'><properties list='item_number,name'/></itemtype><itemtype name='Method'/>");

            Assert.Contains("Property item_number specified for Part itemtype doesn't exist or is not a multilingual.", log);
            Assert.Contains("ItemType 'Method' doesn't have multilingual properties.", log);
            Assert.False(File.Exists(run.Path_("data/Method.xml")));
            Assert.Contains("<property __name=\"name\" de=\"Bolzen\" />", run.Read("data/Part.xml"));
        }

        [Fact]
        public void ExportAndImportStopWithoutTheLanguageTableOrItsColumns()
        {
            // With SUFFIX renamed the language table lacks a required column and the export fails.
            run.Sql("ALTER TABLE LANGUAGE RENAME COLUMN SUFFIX TO ENDING");
            string log = Tool("-export", "<itemtype name='Part'/>");
            Assert.Contains("Database table 'LANGUAGE' doesn't contain required column 'SUFFIX'.", log);
            Assert.Contains("Export failed.", log);

            run.Sql("DROP TABLE LANGUAGE");
            Directory.CreateDirectory(run.Path_("data"));
            log = Tool("-import", "");
            Assert.Contains("Database doesn't contain 'innovator.LANGUAGE' table.", log);
            Assert.Contains("Import failed.", log);
        }

        [Fact]
        public void ImportUpdatesTheCurrentItemAndCountsSkippedItems()
        {
            // config_id B updates only its current row B1, while B0 keeps "Nut (old)". The item
            // gone with config_id Z matches nothing and counts as skipped. An empty en value
            // stores NULL.
            run.Write("data/Part.xml", "<export><Item keyed_name='P-200' config_id='B'><property __name='name' en='Hex nut' de='Mutter'/>"
                + "<property __name='description' en=''/></Item><Item keyed_name='gone' config_id='Z'><property __name='name' en='x'/></Item></export>");

            string log = Tool("-import", "<languages list='en,de'/>");

            Assert.Contains("1 row(s) updated for 'Part' itemtype.", log);
            Assert.Contains("Update skipped for 1 item(s).", log);
            Assert.Equal("Hex nut", Column("NAME_EN", "B1"));
            Assert.Equal("Mutter", Column("NAME_DE", "B1"));
            Assert.Equal(System.DBNull.Value, Column("DESCRIPTION_EN", "B1"));
            Assert.Equal("Nut (old)", Column("NAME_EN", "B0"));
        }

        /// <summary>
        /// Spreadsheet XML with one worksheet; {0} receives the rows, the first of them naming the
        /// columns.
        /// </summary>
        private const string Sheet = "<Workbook xmlns='urn:schemas-microsoft-com:office:spreadsheet'><Worksheet><Table>{0}</Table></Worksheet></Workbook>";

        /// <summary>
        /// One Data cell per value, in column order.
        /// </summary>
        private static string Row(params string[] cells)
        {
            return "<Row>" + string.Concat(System.Array.ConvertAll(cells, c => "<Cell><Data>" + c + "</Data></Cell>")) + "</Row>";
        }

        [Fact]
        public void ImportReadsSpreadsheetRowsOfOneItemTogether()
        {
            // Two rows per item share keyed_name and config_id and update that item together, so
            // four rows give 2 updated items. A row with no de cell leaves that language out.
            run.Write("data/Part.xml", string.Format(Sheet, Row("keyed_name", "config_id", "__name", "en", "de")
                + Row("P-100", "A", "name", "Screw", "Schraube") + Row("P-100", "A", "description", "A screw")
                + Row("P-200", "B", "description", "A hex nut") + Row("P-200", "B", "name", "Nut", "Mutter")));

            string log = Tool("-import", "<languages list='en,de'/><itemtype name='Part'><properties list='name, description'/></itemtype>");

            Assert.Contains("2 row(s) updated for 'Part' itemtype.", log);
            Assert.Equal("Schraube", Column("NAME_DE", "A1"));
            Assert.Equal("A screw", Column("DESCRIPTION_EN", "A1"));
            Assert.Equal("Mutter", Column("NAME_DE", "B1"));
        }

        [Fact]
        public void ImportCountsASpreadsheetWithoutPropertyColumnsAsFailed()
        {
            // The header has no __name column, so the row cannot name a property; the item counts
            // as failed and NAME_EN stays Bolt.
            run.Write("data/Part.xml", string.Format(Sheet, Row("keyed_name", "config_id", "en") + Row("P-100", "A", "Screw")));

            string log = Tool("-import", "<languages list='en'/>");

            Assert.Contains("Update failed for 1 item(s).", log);
            Assert.Equal("Bolt", Column("NAME_EN", "A1"));
        }

        [Fact]
        public void UsageIsShownWithoutArgumentsOrForAnUnknownParameter()
        {
            // Without arguments the tool prints usage instead of running.
            run.Start(Exe);
            Assert.Contains("Startup parameter are required.", run.Output);
            Assert.Contains("usage: LanguageTool.exe", run.Output);

            run.Start(Exe, "-export", "-color:red");
            Assert.Contains("Unknown parameter:-color:red", run.Output);
            Assert.Contains("usage: LanguageTool.exe", run.Output);
            // No log file is written at log/LanguageTool.log when parameters are rejected.
            Assert.False(File.Exists(run.Path_("log/LanguageTool.log")));
        }
    }
}
