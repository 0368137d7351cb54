/*
 * Gives every test in the "SQL Server" collection one connection string. When the environment
 * supplies none, it starts a local SqlServerStandIn process and kills it after the collection
 * ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    /// <summary>
    /// The server the SQLServer tests run against: the one SQLSERVER_CONNECTION_STRING names, or else
    /// the SQL Server stand-in of stubs/SqlServerStandIn, started here on its default port.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        public const string DefaultConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=master;User ID=sa;Password=standin;";

        private readonly Process standIn;

        public string ConnectionString { get; }

        public SqlServerFixture()
        {
            ConnectionString = Environment.GetEnvironmentVariable("SQLSERVER_CONNECTION_STRING");
            if (!string.IsNullOrEmpty(ConnectionString))
                return;

            ConnectionString = DefaultConnectionString;

            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the first folder that contains stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            string build = Path.Combine(root, "stubs", "SqlServerStandIn", "bin");
            // Takes the most recently written build of the DLL, in whichever configuration folder
            // it lies.
            string dll = new DirectoryInfo(build).GetFiles("SqlServerStandIn.dll", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).First().FullName;

            // Output is redirected so the ready line can be read. The constructor waits for it, so
            // no test connects before the server listens.
            standIn = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 14330") { UseShellExecute = false, RedirectStandardOutput = true });
            // It prints one line once it listens.
            standIn.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Only a process started here is killed; when the environment variable was used,
            // standIn is null.
            if (standIn != null && !standIn.HasExited)
                standIn.Kill();
        }
    }

    /// <summary>
    /// xUnit creates the fixture once for all classes marked [Collection("SQL Server")] and
    /// disposes it after them.
    /// </summary>
    [CollectionDefinition("SQL Server")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
