/*
 * Starts the window-based updater, whose libraries are stored in its own resources. Main attaches
 * the AssemblyResolve handler before Run, and only Run touches the form types, so the handler is
 * in place when they first load.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace JalvaDex
{
    static class Program
    {
        /// <summary>
        /// Uruchamia okno aktualizacji.
        /// </summary>
        [STAThread]
        static void Main()
        {
            //biblioteki są w zasobach jako JalvaDex.<nazwa>.dll
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(LoadResourceAssembly);
            Run();
        }

        /// <summary>
        /// Osobna metoda: typy okna ładują się dopiero po podpięciu LoadResourceAssembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run()
        {
            Application.EnableVisualStyles();
            Application.Run(new frm_update());
        }

        /// <summary>
        /// The simple name is taken from the full assembly name, e.g. "JalvaDex.Primitives,
        /// Version=..." gives the resource "JalvaDex.JalvaDex.Primitives.dll".
        /// </summary>
        static Assembly LoadResourceAssembly(object sender, ResolveEventArgs args)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalvaDex." + new AssemblyName(args.Name).Name + ".dll"))
            {
                if (stream == null)
                {
                    // Returning null tells the runtime this handler has no such assembly, so the
                    // load fails as it normally would.
                    return null;
                }
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);
            }
        }
    }
}
