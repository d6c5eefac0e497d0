/*
 * Extends the update data with source and target version strings and loads its instances inside a
 * separate application domain. The domain loads the chosen assembly and the JalvaDex.Primitives
 * library embedded in it, and is unloaded before the found instances are returned.
 * LoadFromOldVersion repeats the base loader but builds this derived type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace JalvaDex.Primitives
{
    public class SQLUpdaterDataSBiznes : SQLUpdaterData
    {
        public string VersjaFrom { get; protected set; }

        public string VersjaTo { get; protected set; }

        public SQLUpdaterDataSBiznes()
        {
            // Empty strings rather than null, so versions can be read from data built by
            // LoadFromOldVersion.
            VersjaFrom = "";
            VersjaTo = "";
        }

        public new static SQLUpdaterDataSBiznes[] LoadFromAssembly(string filename)
        {
            var info = new List<SQLUpdaterDataSBiznes>();

            // The unnamed domain receives the file name as data under the key "filename".
            var appDomain = AppDomain.CreateDomain("");
            appDomain.SetData("filename", filename);
            Assembly assembly = appDomain.Load(System.Reflection.AssemblyName.GetAssemblyName(filename));
            Type sbiznes_type = null;

            foreach (var reference in assembly.GetReferencedAssemblies())
            {
                // Only an assembly that references JalvaDex.Primitives and embeds it under the
                // resource name SQLUpdaterOptions.Compile gives it is searched; any other file
                // yields an empty array.
                if (reference.Name == "JalvaDex.Primitives")
                {
                    using (Stream stream = assembly.GetManifestResourceStream("JalvaDex.JalvaDex.Primitives.dll"))
                    {
                        if (stream != null)
                        {
                            byte[] resource = new byte[stream.Length];
                            stream.Read(resource, 0, resource.Length);

                            var dll = appDomain.Load(resource);
                            // Types are scanned only if the embedded library contains a type with
                            // this class's full name.
                            sbiznes_type = dll.GetType(typeof(SQLUpdaterDataSBiznes).FullName);

                            if (sbiznes_type != null)
                            {
                                //przeszukaj wszystkie typy 
                                foreach (var type in assembly.GetTypes())
                                {
                                    //jeśli typ definiuje sada update
                                    if (type.BaseType == typeof(SQLUpdaterDataSBiznes) || type.IsSubclassOf(typeof(SQLUpdaterDataSBiznes)))
                                    {
                                        // Each matching type must have a public parameterless
                                        // constructor.
                                        info.Add((SQLUpdaterDataSBiznes)Activator.CreateInstance(type));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The domain is unloaded after the instances are created; they are returned as an
            // array.
            AppDomain.Unload(appDomain);
            return info.ToArray();
        }

        /// <summary>
        /// Wczytuje starą wersję updatera
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public new static SQLUpdaterDataSBiznes LoadFromOldVersion(string filename)
        {
            var opcje = SQLUpdaterOptions.Read(filename);
            SQLUpdaterDataSBiznes data = new SQLUpdaterDataSBiznes();
            data.Notka = opcje.GetNotkaText();
            data.Info = opcje.GetInfoText();
            data.ListDBScript = String.Join(Environment.NewLine + "GO", opcje.GetDbListScripts());
            data.CheckScript = String.Join(Environment.NewLine + "GO", opcje.GetDbCheckScripts());
            int i = 1;
            foreach (var save_script in opcje.UpgradeScripts)
            {
                data.Scripts.Add(i.ToString(), opcje.ReadResources(save_script));
                i++;
            }
            return data;
        }
    }

}
