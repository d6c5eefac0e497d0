/*
 * Holds one database update as data: two text notes, a check script, a database list script and
 * numbered upgrade scripts that SQLUpdaterMain runs. Instances come either from subclasses found
 * by reflection in an assembly, or from an older updater executable whose embedded resources are
 * read through SQLUpdaterOptions. The property setters are protected, so only derived classes and
 * the two loaders fill them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.IO;
using System.Data.SqlClient;

namespace JalvaDex.Primitives
{
    public class SQLUpdaterData
    {
        /// <summary>
        /// Maps a script key to its full text; LoadFromOldVersion uses keys "1", "2" and so on, and
        /// SQLUpdaterMain.Upgrade runs the values in the order the dictionary yields them.
        /// </summary>
        protected Dictionary<string, string> _scripts;

        public static Encoding Encoding { get { return _encoding; } }

        static Encoding _encoding = Encoding.GetEncoding(1250);

        /// <summary>
        ///  Informacje o bazie.
        /// </summary>
        public string Notka { get; protected set; }

        /// <summary>
        /// Czym jest baza lub uwagi
        /// </summary>
        public string Info { get; protected set; }
        public string Produkt { get; protected set; }

        public Dictionary<string, string> Scripts { get { return _scripts; } }

        public string CheckScript { get; protected set; }
        public string ListDBScript { get; protected set; }

        public SQLUpdaterData()
        {
            _scripts = new Dictionary<string, string>();
        }

        /// <summary>
        /// Creates one instance of each type in the file derived from SQLUpdaterData; each such
        /// type needs a public parameterless constructor, or Activator throws and nothing is
        /// returned.
        /// </summary>
        public static SQLUpdaterData[] LoadFromAssembly(string filename)
        {
            var info = new List<SQLUpdaterData>();
            //wczytaj zestaw z pliku
            Assembly assembly = Assembly.LoadFile(filename);
            //przeszukaj wszystkie typy 
            foreach (var type in assembly.GetTypes())
            {
                //jeśli typ definiuje sada update
                if (type.IsSubclassOf(typeof(SQLUpdaterData)))
                {
                    info.Add((SQLUpdaterData)Activator.CreateInstance(type));
                }
            }
            return info.ToArray();
        }

        /// <summary>
        /// Wczytuje starą wersję updatera
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SQLUpdaterData LoadFromOldVersion(string filename)
        {
            var opcje = SQLUpdaterOptions.Read(filename);
            SQLUpdaterData data = new SQLUpdaterData();
            data.Notka = opcje.GetNotkaText();
            data.Info = opcje.GetInfoText();
            // Puts a newline plus GO between the batches that SplitScript cut apart, so
            // SQLUpdaterMain can split the joined text on that same separator.
            data.ListDBScript = String.Join(Environment.NewLine + "GO", opcje.GetDbListScripts());
            data.CheckScript = String.Join(Environment.NewLine + "GO", opcje.GetDbCheckScripts());
            int i = 1;
            foreach(var  save_script in opcje.UpgradeScripts){
                // Each upgrade script's text is stored under its 1-based position, e.g. three
                // resources give keys "1", "2" and "3".
                data.Scripts.Add(i.ToString(), opcje.ReadResources(save_script));
                i++;
            }
            return data;
        }

        private string writeResource(string directory, string name, string new_name = null)
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            // Reads from the entry assembly, not from a loaded updater; a missing name throws with
            // the list of names that do exist.
            using (Stream input = assembly.GetManifestResourceStream(name))
            {
                if (input == null)
                {
                    var msg = "Nie znaleziono "+name+" w "+Environment.NewLine;
                    foreach (var s in assembly.GetManifestResourceNames())
                    {
                        msg = msg + s + Environment.NewLine;
                    }

                    throw new Exception(msg);
                }
                byte[] bytes = new byte[input.Length];
                // The whole stream is read in one call into a buffer sized from its Length; the
                // file keeps the resource name unless new_name is given.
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
    }
}
