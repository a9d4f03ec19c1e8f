using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SqlServerStandIn;
using VALMEBEX.Update.Extensions;
using Xunit;

// The tests share machine stores, machine.config and the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALMEBEX.Update.Tests
{
    /// <summary>
    /// Keeps every message in order, whichever of the three log methods sent it, so tests can
    /// search one text.
    /// </summary>
    internal class RecordingLogger : IExtensionsLogger
    {
        public readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Joined with "\n", so a match can span the end of one message and the start of the next.
        /// </summary>
        public string Text
        {
            get { return string.Join("\n", Messages); }
        }

        public void LogStart(string message)
        {
            Messages.Add(message);
        }

        public void LogProgress(string message)
        {
            Messages.Add(message);
        }

        public void LogEnd(string message)
        {
            Messages.Add(message);
        }
    }

    /// <summary>The SQL Server stand-in, started in-process on a free port.</summary>
    internal sealed class SqlStandIn : IDisposable
    {
        public readonly Server Server;
        public readonly string ConnectionString;

        /// <summary>
        /// State strings as the tests use them: a "[table] columns" header, then that table's rows
        /// with fields separated by '|'.
        /// </summary>
        public SqlStandIn(params string[] state)
        {
            Server = new Server(state);
            // Start is given 0 and returns the port it listens on, which goes into the connection
            // string.
            ConnectionString = ConnectionStringFor(Server.Start(0));
        }

        public static string ConnectionStringFor(int port)
        {
            // Pooling is off, so each open makes a new connection to the server; the 5 second
            // timeout keeps unreachable cases short.
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog=FM;User ID=sa;Password=x;Encrypt=false;Pooling=false;Connect Timeout=5", port);
        }

        /// <summary>A connection string to a port where nothing listens.</summary>
        public static string Unreachable()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves
            // nothing listening there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return ConnectionStringFor(port);
        }

        public string Value(string table, string key, string column)
        {
            // The first column is the row's key; Single throws if no row, or more than one, has
            // that key.
            return (string)Server.Tables[table].Single(row => (string)row.Values.First() == key)[column];
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    internal static class Certificates
    {
        public static string Thumbprint(string file)
        {
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)).Thumbprint;
        }

        public static bool InStore(StoreName storeName, string thumbprint)
        {
            using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates still count as present.
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
            }
        }

        public static void Remove(StoreName storeName, params string[] thumbprints)
        {
            using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var thumbprint in thumbprints)
                {
                    // A thumbprint not in the store finds nothing and removes nothing.
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
                }
            }
        }
    }
}
