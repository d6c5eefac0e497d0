/*
 * xUnit tests for loading update sets, checking and upgrading databases and running the example
 * program. All tests share one SqlServerStandIn fixture, and each test uses its own database name
 * so their tables stay apart. The two Lazy assemblies are compiled once, when a test first needs
 * them. Updater carries its texts and scripts as named resources like an older compiled updater,
 * while Sets holds update set classes in C# source. Example runs the built SQLUpdater.exe through
 * mono and returns its exit code and output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace JalvaDex.Primitives.Tests
{
    public class SQLUpdaterTests : IClassFixture<SqlServerStandIn>
    {
        static readonly string NL = Environment.NewLine;
        /// <summary>
        /// The first script contains a GO line and so makes two batches; its line starting with
        /// GOSC checks that a column name beginning with GO does not end a batch, because a split
        /// there would break the CREATE TABLE.
        /// </summary>
        static readonly string[] UpdaterScripts = { "CREATE TABLE t (a INT," + NL + "GOSC INT)" + NL + "GO" + NL + "INSERT INTO t (a) VALUES (1)", "INSERT INTO t (a) VALUES (2)" };
        /// <summary>
        /// The resource names are the ones IsUpdater and LoadFromOldVersion look for; 001 and 002
        /// give the script order, and the note contains Polish letters so that its encoding is
        /// checked on the way back.
        /// </summary>
        static readonly Lazy<string> Updater = new Lazy<string>(() => SqlServerStandIn.Compile("stary_updater", "class Z {}",
            Text("JalvaDex.@@CheckScript@@.sql", "SELECT powod FROM blokada"), Text("JalvaDex.@@Notka@@.txt", "Notka zażółć"),
            Text("JalvaDex.@@Info@@.txt", "Info"), Text("JalvaDex.001.sql", UpdaterScripts[0]), Text("JalvaDex.002.sql", UpdaterScripts[1])));
        static readonly Lazy<string> Sets = new Lazy<string>(() => SqlServerStandIn.Compile("zestawy", SampleSets));
        readonly SqlServerStandIn _server;

        public SQLUpdaterTests(SqlServerStandIn server)
        {
            _server = server;
        }

        /// <summary>
        /// Text is encoded with SQLUpdaterData.Encoding so that non-ASCII text can be compared as
        /// equal after it is read back.
        /// </summary>
        static (string, byte[]) Text(string name, string text) => (name, SQLUpdaterData.Encoding.GetBytes(text));

        /// <summary>
        /// Zestaw sets a product name, a check script and one script, while ZestawSBiznes sets only
        /// its versions.
        /// </summary>
        const string SampleSets = @"
public class Zestaw : JalvaDex.Primitives.SQLUpdaterData
{
    public Zestaw() { Produkt = ""Produkt""; CheckScript = ""SELECT powod FROM blokada""; Scripts.Add(""1"", ""CREATE TABLE t (a INT)""); }
}
public class ZestawSBiznes : JalvaDex.Primitives.SQLUpdaterDataSBiznes
{
    public ZestawSBiznes() { VersjaFrom = ""1.0""; VersjaTo = ""1.1""; }
}";

        /// <summary>
        /// Builds a set in memory with script keys taken from the positions, e.g. Zestaw("", a, b)
        /// gives Scripts {"1": a, "2": b}.
        /// </summary>
        class Zestaw : SQLUpdaterData
        {
            public Zestaw(string check, params string[] scripts)
            {
                CheckScript = check;
                for (int i = 0; i < scripts.Length; i++)
                {
                    Scripts.Add((i + 1).ToString(), scripts[i]);
                }
            }
        }

        [Fact]
        public void LoadFromAssembly_returns_every_update_set_class()
        {
            var sets = SQLUpdaterData.LoadFromAssembly(Sets.Value);

            // Names are sorted because the order in which the classes are returned is not
            // asserted.
            Assert.Equal(new[] { "Zestaw", "ZestawSBiznes" }, sets.Select(s => s.GetType().Name).OrderBy(n => n));
            Assert.Equal("Produkt", sets.Single(s => s.GetType().Name == "Zestaw").Produkt);
        }

        [Fact]
        public void SBiznes_LoadFromAssembly_needs_the_library_as_resource()
        {
            // The library is embedded under the resource name the SBiznes loader needs; the same
            // source without this resource yields no sets.
            var library = ("JalvaDex.JalvaDex.Primitives.dll", File.ReadAllBytes(typeof(SQLUpdaterData).Assembly.Location));

            var set = Assert.Single(SQLUpdaterDataSBiznes.LoadFromAssembly(SqlServerStandIn.Compile("zestawy_sbiznes", SampleSets, library)));
            Assert.Equal("1.0 -> 1.1", set.VersjaFrom + " -> " + set.VersjaTo);
            Assert.Empty(SQLUpdaterDataSBiznes.LoadFromAssembly(Sets.Value));
        }

        [Fact]
        public void IsUpdater_needs_a_check_script_and_update_scripts()
        {
            Assert.True(SQLUpdaterOptions.IsUpdater(Updater.Value));
            // An updater file needs both halves: a file with scripts but no check script, or with
            // a check script but no scripts, is rejected.
            Assert.False(SQLUpdaterOptions.IsUpdater(SqlServerStandIn.Compile("bez_sprawdzenia", "class Z {}", Text("JalvaDex.001.sql", "SELECT 1"))));
            Assert.False(SQLUpdaterOptions.IsUpdater(SqlServerStandIn.Compile("bez_skryptow", "class Z {}", Text("JalvaDex.@@CheckScript@@.sql", "SELECT 1"))));
        }

        [Fact]
        public void LoadFromOldVersion_reads_the_texts_of_the_updater()
        {
            foreach (var data in new SQLUpdaterData[] { SQLUpdaterData.LoadFromOldVersion(Updater.Value), SQLUpdaterDataSBiznes.LoadFromOldVersion(Updater.Value) })
            {
                AssertUpdaterTexts(data);
            }
        }

        [Fact]
        public void UpgradeCheck_returns_what_the_check_script_selects()
        {
            _server.Execute("sprawdzenie", "CREATE TABLE blokada (powod NVARCHAR(100))");
            // The check script has two batches, and the first never selects a row; the result is
            // "" while blokada is empty and becomes the inserted text after the INSERT.
            var main = new SQLUpdaterMain(new Zestaw("SELECT powod FROM blokada WHERE 1 = 0" + NL + "GO" + NL + "SELECT powod FROM blokada"));
            using (var conn = _server.Open("sprawdzenie"))
            {
                Assert.Equal("", main.UpgradeCheck(conn, "sprawdzenie"));
                _server.Execute("sprawdzenie", "INSERT INTO blokada VALUES ('Baza w starej wersji')");
                Assert.Equal("Baza w starej wersji", main.UpgradeCheck(conn, "sprawdzenie"));
            }
        }

        [Fact]
        public void Upgrade_runs_every_script_in_order_split_at_GO()
        {
            var main = new SQLUpdaterMain(new Zestaw("", UpdaterScripts)) { File_log = Path.GetTempFileName() };
            var progress = new List<int>();
            using (var conn = _server.Open("aktualizacja"))
            {
                main.Upgrade(conn, "aktualizacja", (sender, e) => progress.Add(e.ProgressPercentage));
            }

            // A count of 2 shows that both INSERTs ran after the CREATE TABLE, in order.
            Assert.Equal("2", _server.Execute("aktualizacja", "SELECT COUNT(*) FROM t WHERE a IN (1, 2)").ToString());
            Assert.Equal(100, progress.Last());
            // The reported progress never goes down and ends at 100.
            Assert.Equal(progress.OrderBy(p => p), progress);
            // The log has a header "SCRIPT 2 GO" followed by dashes, then the text of that batch.
            Assert.Matches("SCRIPT 2 GO -+" + NL + "INSERT INTO t \\(a\\) VALUES \\(2\\)", File.ReadAllText(main.File_log));
        }

        [Fact]
        public void Upgrade_error_names_the_database_and_is_logged()
        {
            // The second script inserts into a missing table, so the upgrade fails partway
            // through; a null progress handler is passed.
            var main = new SQLUpdaterMain(new Zestaw("", "CREATE TABLE t (a INT)", "INSERT INTO brak VALUES (1)")) { File_log = Path.GetTempFileName() };
            using (var conn = _server.Open("blad"))
            {
                var ex = Assert.Throws<Exception>(() => main.Upgrade(conn, "blad", null));
                Assert.Contains("'blad'", ex.Message);
            }
            string log = File.ReadAllText(main.File_log);
            Assert.Contains("Błąd", log);
            Assert.Contains("Linia:", log);
        }

        [Fact]
        public void Options_check_and_upgrade_an_updater_read_from_file()
        {
            _server.Execute("opcje", "CREATE TABLE blokada (powod NVARCHAR(100))");
            // Read with a path loads the options from a compiled updater file rather than from the
            // running program.
            var opcje = SQLUpdaterOptions.Read(Updater.Value);
            using (var conn = _server.Open("opcje"))
            {
                Assert.Equal("", opcje.UpgradeCheck(conn, "opcje"));
                var progress = new List<int>();
                opcje.Upgrade(conn, "opcje", (sender, e) => progress.Add(e.ProgressPercentage));
                Assert.Equal(100, progress.Last());
            }
            Assert.Equal("2", _server.Execute("opcje", "SELECT COUNT(*) FROM t WHERE a IN (1, 2)").ToString());
        }

        [Fact]
        public void Example_upgrades_a_database_and_stops_at_a_refused_check()
        {
            _server.Execute("przyklad", "CREATE TABLE blokada (powod NVARCHAR(100))");
            // Both databases have blokada, but only zablokowana has a row in it, so its check
            // returns that row as the reason.
            _server.Execute("zablokowana", "CREATE TABLE blokada (powod NVARCHAR(100)); INSERT INTO blokada VALUES ('Baza w starej wersji')");

            // Zestaw only creates t, so a successful upgrade leaves it with zero rows.
            var upgrade = Example(SqlServerStandIn.Bin, "upgrade", Sets.Value, _server.ConnectionString("przyklad"));
            Assert.True(upgrade.code == 0, upgrade.output);
            Assert.Equal("0", _server.Execute("przyklad", "SELECT COUNT(*) FROM t").ToString());

            var check = Example(SqlServerStandIn.Bin, "check", Sets.Value, _server.ConnectionString("zablokowana"));
            // A refused check ends with a non-zero code, and the reason is printed on standard
            // output.
            Assert.NotEqual(0, check.code);
            Assert.Contains("Baza w starej wersji", check.output);
        }

        [Fact]
        public void Example_compiles_an_updater()
        {
            string folder = SqlServerStandIn.Temp();
            // The folder is prepared with stubs/csc/install.sh before compiling, because Compile
            // needs a compiler.
            SqlServerStandIn.Run(folder, "sh", SqlServerStandIn.Root + "/stubs/csc/install.sh", folder);
            foreach (var (name, data) in new[] { Text("001.sql", UpdaterScripts[0]), Text("002.sql", UpdaterScripts[1]),
                Text("check.sql", "SELECT powod FROM blokada"), Text("notka.txt", "Notka zażółć"), Text("info.txt", "Info") })
            {
                File.WriteAllBytes(Path.Combine(folder, name), data);
            }

            // Relative file names resolve against the folder, which is the working directory, and
            // the output name "updater" gets ".exe".
            var compile = Example(folder, "compile", "updater", "--check", "check.sql", "--notka", "notka.txt", "--info", "info.txt", "001.sql", "002.sql");
            Assert.True(compile.code == 0, compile.output);
            Assert.True(SQLUpdaterOptions.IsUpdater(Path.Combine(folder, "updater.exe")));
            AssertUpdaterTexts(SQLUpdaterData.LoadFromOldVersion(Path.Combine(folder, "updater.exe")));
        }

        static (int code, string output) Example(string folder, params string[] args) =>
            SqlServerStandIn.Run(folder, "mono", new[] { Path.Combine(SqlServerStandIn.Bin, "SQLUpdater.exe") }.Concat(args).ToArray());

        static void AssertUpdaterTexts(SQLUpdaterData data)
        {
            Assert.Equal("Notka zażółć", data.Notka);
            Assert.Equal("Info", data.Info);
            Assert.Equal("SELECT powod FROM blokada", data.CheckScript);
            // Scripts.Values is compared in order, so the order of 001 and 002 must be kept.
            Assert.Equal(UpdaterScripts, data.Scripts.Values);
        }
    }
}
