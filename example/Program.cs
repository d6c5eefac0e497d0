/*
 * Command-line tool for checking and upgrading a database with update sets, or for compiling an
 * updater program. Main first removes the --sbiznes flag, then either hands the arguments to
 * Compile or loads update sets from the given file. A file that is an older compiled updater gives
 * exactly one set, while any other assembly gives every set class it contains. For each set it
 * opens its own connection, runs the check and upgrades only when the check passes and the command
 * is "upgrade". Exit code 0 means success, 1 means a usage error, no sets or an exception, and 2
 * means the check refused the database.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using JalvaDex.Primitives;

namespace JalvaDex
{
    /// <summary>
    /// Przykładowy program SQLUpdater: sprawdza i aktualizuje bazę zestawem aktualizacji, kompiluje updater.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Printed when the arguments match no command; square brackets mark optional parts and
        /// SKRYPT... stands for one or more script files.
        /// </summary>
        const string USAGE = "SQLUpdater check|upgrade PLIK POŁĄCZENIE [PLIK_LOG] [--sbiznes]" + "\n"
            + "SQLUpdater compile WYJŚCIE --check PLIK --notka PLIK --info PLIK [--list PLIK] SKRYPT...";

        static int Main(string[] args)
        {
            // The flag may appear at any position, so it is removed before the positional indexes
            // are read, e.g. "upgrade --sbiznes a.dll conn" becomes ["upgrade", "a.dll", "conn"].
            bool sbiznes = args.Contains("--sbiznes");
            args = args.Where(a => a != "--sbiznes").ToArray();
            try
            {
                // compile is tested before the check/upgrade arity rule because it takes a
                // different argument layout.
                if (args.Length > 1 && args[0] == "compile")
                {
                    Compile(args);
                    return 0;
                }
                // check and upgrade need the command, the file and the connection string; the log
                // file in args[3] is optional.
                if (args.Length < 3 || (args[0] != "check" && args[0] != "upgrade"))
                {
                    Console.WriteLine(USAGE);
                    return 1;
                }
                string file = Path.GetFullPath(args[1]);
                SQLUpdaterData[] zestawy;
                // The --sbiznes flag picks the SBiznes loader on both paths, so the version line
                // below is printed only in that mode.
                if (SQLUpdaterOptions.IsUpdater(file))
                {
                    zestawy = new[] { sbiznes ? SQLUpdaterDataSBiznes.LoadFromOldVersion(file) : SQLUpdaterData.LoadFromOldVersion(file) };
                }
                else
                {
                    zestawy = sbiznes ? SQLUpdaterDataSBiznes.LoadFromAssembly(file) : SQLUpdaterData.LoadFromAssembly(file);
                }
                if (zestawy.Length == 0)
                {
                    Console.WriteLine("Brak zestawu aktualizacji w " + file);
                    return 1;
                }
                foreach (var data in zestawy)
                {
                    Console.WriteLine("Produkt: " + data.Produkt + Environment.NewLine + "Info: " + data.Info + Environment.NewLine + "Notka: " + data.Notka);
                    var data_sbiznes = data as SQLUpdaterDataSBiznes;
                    if (data_sbiznes != null)
                    {
                        Console.WriteLine("Wersja: " + data_sbiznes.VersjaFrom + " -> " + data_sbiznes.VersjaTo);
                    }
                    var main = new SQLUpdaterMain(data);
                    using (var conn = new SqlConnection(args[2]))
                    {
                        conn.Open();
                        // An empty string means the database may be upgraded; any other text is
                        // the reason, and it ends the whole run with code 2, so later sets are not
                        // processed.
                        string powod = main.UpgradeCheck(conn, conn.Database);
                        if (powod != "")
                        {
                            Console.WriteLine("Baza '" + conn.Database + "' nie może być zaktualizowana: " + powod);
                            return 2;
                        }
                        Console.WriteLine("Sprawdzenie bazy '" + conn.Database + "' zakończone pomyślnie.");
                        if (args[0] == "upgrade")
                        {
                            // A null log file is used when the fourth argument is absent.
                            main.File_log = args.Length > 3 ? args[3] : null;
                            // Each progress report prints its percentage on a separate line.
                            main.Upgrade(conn, conn.Database, (sender, e) => Console.WriteLine(e.ProgressPercentage + "%"));
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, including one inside a half-done upgrade, reports only the message
                // and exits with 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Kompiluje updater z podanych plików; potrzebuje kompilatora C:\Windows\Microsoft.NET\Framework\v4.0.30319\csc.exe
        /// </summary>
        static void Compile(string[] args)
        {
            var opcje = new SQLUpdaterOptions();
            // Index 0 is "compile" and index 1 the output name, so options start at 2; each flag
            // consumes the next argument, and any other argument is an upgrade script kept in the
            // order given, e.g. "compile upd --check c.sql 001.sql 002.sql" sets ScriptTest to
            // c.sql and the scripts to [001.sql, 002.sql].
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--check": opcje.ScriptTest = args[++i]; break;
                    case "--notka": opcje.Notka = args[++i]; break;
                    case "--info": opcje.Info = args[++i]; break;
                    case "--list": opcje.ScriptListDatabase = args[++i]; break;
                    default: opcje.UpgradeScripts.Add(args[i]); break;
                }
            }
            // The output name is passed without an extension; the message assumes the result gets
            // ".exe" appended.
            opcje.Compile(args[1], "JalvaDex.Resources.ikona.ico");
            Console.WriteLine("Utworzono " + args[1] + ".exe");
        }
    }
}
