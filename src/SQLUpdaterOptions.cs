/*
 * Reads and builds updater executables whose SQL scripts and notes travel as embedded resources.
 * Compile takes file paths in the properties, copies them with libraries and source files from the
 * running program's resources into a temporary directory and runs the C# compiler to produce a
 * Windows executable that embeds them. Read goes the other way: it opens a compiled assembly,
 * sorts its .sql resources into the check script, the database list and the upgrade scripts, and
 * keeps the assembly so ReadResources, the Get methods, UpgradeCheck and Upgrade can read the text
 * later. The same properties hold file paths before Compile and resource names after Read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;

namespace JalvaDex.Primitives
{
    /// <summary>
    /// Wraps a path and supplies the fixed names Compile gives copied files in the temporary
    /// directory; inside this namespace the name refers to this class, not System.IO.FileInfo.
    /// </summary>
    public class FileInfo
    {
        public const string FILE_NAME_DB_TEST = "dbTest.sql";
        public const string FILE_NAME_DB_LIST = "dbBaza.sql";
        public const string FILE_NAME_INFO = "dbInfo.txt";
        public const string FILE_NAME_NOTKA = "dbNotka.txt";

        public string File { get; set; }

        /// <summary>
        ///  Nazwa pliku
        /// </summary>
        public string FileName
        {
            get
            {
                // A null or empty path yields an empty name without calling Path.GetFileName.
                if (String.IsNullOrEmpty(File))
                {
                    return "";
                }
                else
                {
                    return Path.GetFileName(File);
                }
            }
        }
       
        public FileInfo(string file)
        {
            File = file;
        }
    }
    
    /// <summary>
    /// Obsługuje plugin do programu SQLUpdater
    /// </summary>
    public class SQLUpdaterOptions
    {
        // Nazwa katalogu tymczasowego
        private const string FILE_TMP_dir = "Update";
        //katalog z zasobami
        public const string MAIN_NAMESPACE = "JalvaDex.";

        /// <summary>
        ///  plik z zasobem dbList.sql - tworzenie bazy z wszystkich potrzebnych plików
        /// </summary>
        public const string RESOURCE_DB_LIST = MAIN_NAMESPACE + "@@DBList@@.sql";
        /// <summary>
        /// plik z zasobem dbTest.sql - plik sprawdzająccy
        /// </summary>
        public const string RESOURCE_DB_TEST = MAIN_NAMESPACE + "@@CheckScript@@.sql";
        /// <summary>
        /// plik z zasobem dbNotka.txt
        /// </summary>
        public const string RESOURCE_NOTKA = MAIN_NAMESPACE + "@@Notka@@.txt";
        /// <summary>
        /// plik z zasobem dbInfo.txt
        /// </summary>
        public const string RESOURCE_INFO = MAIN_NAMESPACE + "@@Info@@.txt";

        /// <summary>
        /// Set only by Read; ReadResources reads from it, so the resource readers and Upgrade work
        /// only on instances that Read returned.
        /// </summary>
        private Assembly _assembly;

        /// <summary>
        /// File paths of scripts when compiling; after Read, the names of embedded .sql resources
        /// other than the check and list scripts, in the order the assembly lists them.
        /// </summary>
        public List<string> UpgradeScripts { get; set; }

        /// <summary>
        /// Lista skryptów testujących zgodność bazy z aktualizacją.
        /// </summary>
        public string ScriptTest { get; set; }

        /// <summary>
        /// Lista wykonywanych wszystkich wymaganych skryptów do utworzenia bazy w wersji aktualizowanej.
        /// </summary>
        public string ScriptListDatabase { get; set; }

        /// <summary>
        /// Notka dla danej bazy
        /// </summary>
        public string Notka { get; set; }

        /// <summary>
        /// Informacje o bazie.
        /// </summary>
        public string Info { get; set; }

        public string File_log { get; set; }

        /// <summary>
        /// Code page used to decode every text resource.
        /// </summary>
        private Encoding _encoding = Encoding.GetEncoding(1250);

        public SQLUpdaterOptions()
        {
            UpgradeScripts = new List<string>();
        }

        /// <summary>
        /// Pobiera opis dla UPDATE'u
        /// </summary>     
        public string GetNotkaText()
        {
            return ReadResources(RESOURCE_NOTKA);
        }
        /// <summary>
        /// Pobiera druga notkę dla UPDATE'u
        /// </summary>     
        public string GetInfoText()
        {
            return ReadResources(RESOURCE_INFO);
        }

        /// <summary>
        /// Both Get methods return the resource split into GO batches; a missing resource gives an
        /// empty array.
        /// </summary>
        public string[] GetDbCheckScripts()
        {
            return ReadScriptResources(RESOURCE_DB_TEST);
        }

        public string[] GetDbListScripts()
        {
            return ReadScriptResources(RESOURCE_DB_LIST);
        }

        #region " Edytowanie Aktualizacji "
        /// <summary>
        /// Kompiluje aktualizację
        /// </summary>
        /// <param name="output"></param>
        public void Compile(string output, string ico_file)
        {
            // Collects compiler output past its header lines; staying empty means the build
            // succeeded.
            string compile_error = "";
            //utwórz katalog tymczasowy
            if (!Directory.Exists(FILE_TMP_dir))
            {
                // The temporary directory is relative to the current working directory and is
                // deleted after compiling.
                Directory.CreateDirectory(FILE_TMP_dir);
            }
            using (Process csc = new Process())
            {
                // Runs the compiler from a fixed framework path; the arguments build an x86
                // Windows executable named output plus .exe against fixed framework reference
                // assemblies.
                csc.StartInfo.FileName = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\csc.exe";
                csc.StartInfo.Arguments = " /noconfig /unsafe+ /nowarn:1701,1702 /nostdlib+ /platform:x86 /errorreport:prompt /warn:4 /define:TRACE /errorendlocation /preferreduilang:pl-PL /highentropyva- /reference:C:\\Windows\\Microsoft.NET\\Framework\\v2.0.50727\\mscorlib.dll /reference:C:\\Windows\\Microsoft.NET\\Framework\\v2.0.50727\\System.dll /reference:C:\\Windows\\Microsoft.NET\\Framework\\v2.0.50727\\System.Drawing.dll /reference:C:\\Windows\\Microsoft.NET\\Framework\\v2.0.50727\\System.Data.dll /reference:C:\\Windows\\Microsoft.NET\\Framework\\v2.0.50727\\System.Xml.dll /reference:C:\\Windows\\Microsoft.NET\\Framework\\v2.0.50727\\System.Windows.Forms.dll /debug:pdbonly /filealign:512 /optimize+ /out:\"" + output + ".exe\" /target:winexe /utf8output";

                //dodaj pliki aktualizacji
                foreach (string file in UpgradeScripts)
                {
                    string filename = Path.GetFileName(file);
                    File.Copy(file, Path.Combine(FILE_TMP_dir, filename), true);
                    // Each script is embedded as JalvaDex. plus its file name, so Read later
                    // treats it as an upgrade script when the name ends in .sql and differs from
                    // the check and list names.
                    csc.StartInfo.Arguments += " /resource:\"" + Path.Combine(FILE_TMP_dir, filename) + "\",\"JalvaDex." + filename + "\"";
                }
                // pliki biblioteczne
                //do katalogu
                string path = writeResource(FILE_TMP_dir, "JalvaDex.Resources.KonfiguratorControls.dll");
                // Libraries come from the running program's resources; each is written to disk,
                // referenced by the compiler and also embedded.
                csc.StartInfo.Arguments += " /reference:" + path;
                csc.StartInfo.Arguments += " /resource:\"" + path + "\",\"JalvaDex.KonfiguratorControls.dll\"";

                path = writeResource(FILE_TMP_dir, "JalvaDex.Resources.JalvaDex.Primitives.dll");
                csc.StartInfo.Arguments += " /reference:" + path;
                // This resource name is the one SQLUpdaterDataSBiznes.LoadFromAssembly looks for
                // when it loads the library into a separate domain.
                csc.StartInfo.Arguments += " /resource:\"" + path + "\",\"JalvaDex.JalvaDex.Primitives.dll\"";
                csc.StartInfo.Arguments += " /resource:\"" + path + "\",\"JalvaDex.JalvaDex.Primitives.pbd\"";


                //pliki testu
                File.Copy(ScriptTest, Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_DB_TEST), true);
                // ScriptTest, Notka and Info must be paths to existing files here; each copy gets
                // a fixed name and is embedded under the resource name that Read and the Get
                // methods expect.
                csc.StartInfo.Arguments += " /resource:\"" + Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_DB_TEST) + "\",\"" + RESOURCE_DB_TEST + "\"";

                File.Copy(Notka, Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_NOTKA), true);
                csc.StartInfo.Arguments += " /resource:\"" + Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_NOTKA) + "\",\"" + RESOURCE_NOTKA + "\"";

                File.Copy(Info, Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_INFO), true);
                csc.StartInfo.Arguments += " /resource:\"" + Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_INFO) + "\",\"" + RESOURCE_INFO + "\"";

                // The database list script is optional and is left out when its path is empty or
                // the file does not exist.
                if (!String.IsNullOrEmpty(ScriptListDatabase) && File.Exists(ScriptListDatabase))
                {
                    File.Copy(ScriptListDatabase, Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_DB_LIST), true);
                    csc.StartInfo.Arguments += " /resource:\"" + Path.Combine(FILE_TMP_dir, FileInfo.FILE_NAME_DB_LIST) + "\",\"" + RESOURCE_DB_LIST + "\"";

                }
                //pliki do kompilacji
                path = writeResource(FILE_TMP_dir, ico_file, "ikona.ico");
                // ico_file names a resource of the running program, not a disk file; it is written
                // as ikona.ico and used both as the executable icon and as an embedded resource.
                csc.StartInfo.Arguments += " /win32icon:" + path;
                csc.StartInfo.Arguments += " /resource:\"" + path + "\",\"JalvaDex.ikona.ico\"";

                // The generated program's source files are extracted and passed to the compiler as
                // input files.
                csc.StartInfo.Arguments += " " + writeResource(FILE_TMP_dir, "JalvaDex.Resources.AssemblyInfo.cs");
                csc.StartInfo.Arguments += " " + writeResource(FILE_TMP_dir, "JalvaDex.Resources.Program.cs");
                csc.StartInfo.Arguments += " " + writeResource(FILE_TMP_dir, "JalvaDex.Resources.frm_update.cs");

                csc.StartInfo.Arguments += " " + writeResource(FILE_TMP_dir, "JalvaDex.frm_update");

                // The compiled form resources are embedded as they are.
                csc.StartInfo.Arguments += " /resource:" + writeResource(FILE_TMP_dir, "JalvaDex.frm_update.resources");

                csc.StartInfo.UseShellExecute = false;
                // Output is redirected so it can be read back as error text; it is read to the end
                // before WaitForExit so a full pipe cannot block the compiler.
                csc.StartInfo.RedirectStandardOutput = true;
                csc.StartInfo.CreateNoWindow = true;

                csc.Start();
                var result = csc.StandardOutput.ReadToEnd();
                csc.WaitForExit();

                // Removes the compiler's fixed notice about supported language versions, so a
                // successful build leaves only header lines.
                result = result.Replace("\r\r\n\r\r\nThis compiler is provided as part of the Microsoft (R) .NET Framework, but only supports language versions up to C# 5, which is no longer the latest version. For compilers that support newer versions of the C# programming language, see http://go.microsoft.com/fwlink/?LinkID=533240", "");

                if (!String.IsNullOrEmpty(result))
                {
                    string[] compile_errors = result.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    if (compile_errors.Length > 5)
                    {
                        //zapisz i pomiń informacje do kompilatora
                        for (int i = 4; i < compile_errors.Length; i++)
                        {
                            compile_error += compile_errors[i] + Environment.NewLine;
                        }
                    }
                }

            }

            //usuń katalog
            Directory.Delete(FILE_TMP_dir, true);

            // The temporary directory is already gone; the debug symbol file written beside the
            // output is removed too.
            if (File.Exists(output + ".pdb"))
            {
                //usuń plik debugera
                File.Delete(output + ".pdb");
            }

            // Compiler messages are thrown only after cleanup has run.
            if (!String.IsNullOrEmpty(compile_error))
            {
                //błąd kompilacji
                throw new Exception(compile_error);
            }
        }

        #endregion

        /// <summary>
        /// Wykonuje aktualizację na wybranym połączeniu z bazą
        /// </summary>
        /// <param name="conn"></param>
        public void Upgrade(SqlConnection conn, string db_name, ProgressChangedEventHandler handler)
        {
            try
            {
                //Pobierz połączenie z SQLSERVER
                using (SqlCommand command = conn.CreateCommand())
                {
                    command.CommandTimeout = 300; //5 min

                    // Same flow as SQLUpdaterMain.Upgrade, but each upgrade script is read from
                    // the kept assembly's resources just before it runs.
                    for (int i = 0; i < UpgradeScripts.Count; i++)
                    {
                        //zapisz log
                        Log("------------------------ SCRIPT " + (i + 1) + " GO ------------------------" + Environment.NewLine);
                        //pobierz skrypt
                        int s = 0;
                        // A missing or empty resource gives no batches, so the inner loop is
                        // skipped and no division by commands.Length takes place.
                        string[] commands = ReadScriptResources(UpgradeScripts[i]);
                        foreach (string script in commands)
                        {
                            command.CommandText = script;
                            //zapisz log
                            Log(script + Environment.NewLine + "GO" + Environment.NewLine);
                            //wykonaj skrypt
                            command.ExecuteNonQuery();
                            s++;

                            if (handler != null)
                            {
                                // Integer percent as in SQLUpdaterMain, e.g. 2 scripts, i = 0, 4
                                // batches, s = 1 gives 0 + 50 / 4 = 12.
                                handler(this, new ProgressChangedEventArgs(100 * i / UpgradeScripts.Count + 100 * s / UpgradeScripts.Count / commands.Length, null));
                            };
                        }
                        if (handler != null)
                        {
                            handler(this, new ProgressChangedEventArgs(100 * (i + 1) / UpgradeScripts.Count, null));
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops all remaining work; the log gets the message, plus the line
                // number for a SqlException, before the wrapped exception is thrown.
                if (ex is SqlException)
                {
                    var sql_ex = ex as SqlException;
                    Log("Błąd " + sql_ex.Message + Environment.NewLine + "Linia: " + sql_ex.LineNumber + Environment.NewLine);
                }
                else
                {
                    Log("Błąd " + ex.Message + Environment.NewLine);
                }
                throw new Exception("Wystąpił błąd podczas wykonywania UPDATE na bazie '" + db_name + "' !" + Environment.NewLine + ex.Message,ex);
            }
        }

        /// <summary>
        /// Sprawdza czy na danej bazie można dokonać aktualizacji
        /// (komenda SQL musi zwracać pustego resulta aby możliwy był update na danej bazie)
        /// </summary>
        /// <param name="connection"></param>
        /// <returns>zwraca powód dla którego nie zezwala się na wykonanie update bazy lub pusty tekst.</returns>
        public string UpgradeCheck(SqlConnection connection, string db_name)
        {
            // ScriptTest only decides whether to check; the batches always come from the fixed
            // check resource name, not from ScriptTest's value.
            if (!String.IsNullOrEmpty(ScriptTest))
            {
                try
                {
                    Log("------------------------ CHECK SCRIPT ------------------------" + Environment.NewLine);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandTimeout = 300; //5 min
                        foreach (string script in GetDbCheckScripts())
                        {
                            command.CommandText = script;
                            //zapisz log
                            Log(script + Environment.NewLine + "GO" + Environment.NewLine);
                            // The first non-empty text from the first column of the first row is
                            // returned as the reason to refuse; an empty string allows the update.
                            object result = command.ExecuteScalar();
                            if (result != null && !String.IsNullOrEmpty(result.ToString()))
                            {
                                return result.ToString();//błąd lub inna info
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                  throw new Exception("Wystąpił błąd podczas sprawdzania warunków wykonania dla bazy '" + db_name + "' !" + Environment.NewLine + ex.Message,ex);
                }
            }
            return ""; //powód niewykonania
        }

        #region " Odczytywanie zestawów aktualizacji "
        /// <summary>
        /// Szuka w plikach wywoływanej aplikacji konfiguracji aktualizacji 
        /// </summary>
        /// <returns></returns>
        public static SQLUpdaterOptions Read()
        {
            // Reads the update embedded in the program that is running.
            return Read(Assembly.GetEntryAssembly());
        }

        /// <summary>
        /// Szuka w plikach konfiguracji aktualizacji 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static SQLUpdaterOptions Read(string fileName)
        {
            // LoadFrom loads the file into the current application domain.
            return Read(Assembly.LoadFrom(fileName));
        }

        /// <summary>
        /// Wczytuje zestaw aktualizacji (przechowywany jako zasoby)
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        private static SQLUpdaterOptions Read(Assembly assembly)
        {
            SQLUpdaterOptions opcje = new SQLUpdaterOptions();
            opcje._assembly = assembly;
            //wczytaj nazwy zasobów
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                // Only resources starting with JalvaDex (case-sensitive) and ending in .sql (any
                // case) count; the .txt notes are read later by their fixed names.
                if (resource.StartsWith("JalvaDex") && resource.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                {
                    // ScriptTest and ScriptListDatabase receive resource names here, not file
                    // paths.
                    if (resource == RESOURCE_DB_TEST)
                    {
                        opcje.ScriptTest = resource;
                    }
                    else if (resource == RESOURCE_DB_LIST)
                    {
                        opcje.ScriptListDatabase = resource;
                    }
                    else
                    {
                        opcje.UpgradeScripts.Add(resource);
                    }
                }
            }
            return opcje;
        }

        /// <summary>
        /// Sprawdza czy plik EXE jest aktualizacją
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsUpdater(string fileName)
        {
            try
            {
                // An executable counts as an updater only with at least one upgrade script and a
                // check script; a file that fails to load returns false.
                SQLUpdaterOptions opcje = Read(Assembly.LoadFrom(fileName));
                if (opcje.UpgradeScripts.Count < 1)
                {
                    return false;
                }
                if (String.IsNullOrEmpty(opcje.ScriptTest))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        private void Log(string message)
        {
            // Log failures are ignored so they never stop a check or an update.
            if (!String.IsNullOrEmpty(File_log))
            {
                try
                {
                    File.AppendAllText(File_log, message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Wypakowuje zasób (plik z zasobów) na dysk.
        /// </summary>
        /// <param name="directory">Katalog do którego zostanie wypakowany zasób.</param>
        /// <param name="name">Nazwa wewnątrz zasobów</param>
        /// <param name="new_name">opcjonalnie nowa nazwa pliku. Jeśli brak jest zachowywana nazwa z zasobów.</param>
        /// <returns></returns>
        private string writeResource(string directory, string name, string new_name = null)
        {
            // Always reads from the entry assembly, so Compile depends on resources of the running
            // program; a missing name throws with the list of available names.
            Assembly assembly = Assembly.GetEntryAssembly();
            using (Stream input = assembly.GetManifestResourceStream(name))
            {
                if (input == null)
                {
                    var msg = "Nie znaleziono " + name + " w " + Environment.NewLine;
                    foreach (var s in assembly.GetManifestResourceNames())
                    {
                        msg = msg + s + Environment.NewLine;
                    }

                    throw new Exception(msg);
                }
                byte[] bytes = new byte[input.Length];
                // The whole resource is read in a single call into a buffer sized from the stream
                // length.
                input.Read(bytes, 0, bytes.Length);
                if (string.IsNullOrEmpty(new_name))
                {
                    new_name = name;
                }
                string path = Path.Combine(directory, new_name);
                File.WriteAllBytes(path, bytes);
                return path;
            }
        }

        internal string ReadResources(string resource)
        {
            // Needs _assembly from Read; a resource missing from that assembly yields an empty
            // string rather than an error.
            using (Stream stream = _assembly.GetManifestResourceStream(resource))
            {
                if (stream != null)
                {
                    // Text is decoded with the class's code page.
                    using (StreamReader reader = new StreamReader(stream, _encoding))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            return "";
        }

        private string[] ReadScriptResources(string resource)
        {
            string script = ReadResources(resource);
            // Splits on GO lines, so an empty text yields an empty array.
            return SQLUpdaterMain.SplitScript(script);
        }
    }
}
