/*
 * xUnit class fixture that runs a Python TDS server script on a free loopback port, with its
 * databases in a temporary folder. The constructor picks the port, starts the process and waits
 * until it accepts connections, and Dispose kills it and deletes the folder. ConnectionString,
 * Open and Execute reach a database by name on that port. The static helpers compile C# sources
 * into DLLs in the test output folder and run external programs, capturing their standard output.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;

namespace JalvaDex.Primitives.Tests
{
    /// <summary>
    /// Zastępczy SQL Server (stubs/sqlserver) na wolnym porcie, z bazami w katalogu tymczasowym.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the test output folder, which is where the stubs directory is looked
        /// for.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
        readonly Process _server;
        readonly int _port;
        readonly string _folder = Temp();

        public SqlServerStandIn()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the server process
            // can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Root}/stubs/sqlserver/tds_server.py\" {_port} \"{_folder}\"") { UseShellExecute = false });
            // Up to 100 attempts 100 ms apart, about ten seconds in all; the first successful
            // connection ends the wait.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", _port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public string ConnectionString(string db) => $"Data Source=127.0.0.1,{_port};Initial Catalog={db};User ID=sa;Password=x";

        /// <summary>
        /// The connection is returned open, and the caller must dispose of it.
        /// </summary>
        public SqlConnection Open(string db)
        {
            var conn = new SqlConnection(ConnectionString(db));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, e.g. the COUNT(*) value the
        /// tests compare as text.
        /// </summary>
        public object Execute(string db, string sql)
        {
            using (var conn = Open(db))
            using (var command = conn.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Each call creates a new folder with a random name.
        /// </summary>
        public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// Kompiluje (mcs) zestaw name.dll do katalogu testów z zasobami (nazwa, zawartość).
        /// </summary>
        public static string Compile(string name, string source, params (string name, byte[] data)[] resources)
        {
            // Each resource is written to a file named after it in a fresh folder and embedded
            // from there.
            string folder = Temp();
            // The DLL goes into the test output folder next to SQLUpdater.exe, and the reference
            // lets sources derive from SQLUpdaterData.
            var options = new CompilerParameters { OutputAssembly = Path.Combine(Bin, name + ".dll") };
            options.ReferencedAssemblies.Add(typeof(SQLUpdaterData).Assembly.Location);
            foreach (var resource in resources)
            {
                File.WriteAllBytes(Path.Combine(folder, resource.name), resource.data);
                options.EmbeddedResources.Add(Path.Combine(folder, resource.name));
            }
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            if (result.Errors.HasErrors)
            {
                // All compiler errors are joined into one exception message.
                throw new Exception(string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
            }
            return options.OutputAssembly;
        }

        /// <summary>
        /// Uruchamia program w katalogu folder; zwraca kod wyjścia i wydruk.
        /// </summary>
        public static (int code, string output) Run(string folder, string program, params string[] args)
        {
            // Each argument is wrapped in quotes, e.g. ["a", "b c"] becomes "a" "b c".
            var start = new ProcessStartInfo(program, "\"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder
            };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
