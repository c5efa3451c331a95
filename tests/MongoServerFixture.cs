/*
 * Gives tests contexts, providers and raw driver collections bound to the port of the node process
 * it launches, once per test collection. Every helper builds a fresh context through the same
 * settings path a caller uses, for the database "tests", so tests share one database and are kept
 * apart only by collection name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in (stubs/mongod/server.js) on a free port for the tests that need a
    /// server, and stops it at the end.
    /// </summary>
    public sealed class MongoServerFixture : IDisposable
    {
        private readonly Process _server;

        public MongoServerFixture()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the build output directory until a folder holding the script is found;
            // reaching the file system root throws.
            while (!File.Exists(Path.Combine(root, "stubs", "mongod", "server.js")))
            {
                root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/mongod not found");
            }

            // Binding to port 0 lets the operating system pick a free port, which is read and then
            // released so that node can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The script path is relative, so WorkingDirectory must be the folder found above.
            // Standard output is redirected so the constructor can wait for the first line.
            _server = Process.Start(new ProcessStartInfo("node", $"stubs/mongod/server.js {Port}")
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
            });
            // The stand-in prints one line once it listens.
            _server.StandardOutput.ReadLine();
        }

        public int Port { get; }

        /// <summary>
        /// Joins the library the way a caller does: settings, factory, connection settings, context.
        /// </summary>
        public MongoDataContext CreateContext(string database)
        {
            var settings = new ServiceSettings();
            // The database name travels as the path of the connection string; the provider tests
            // show it surfacing as ConnectionSettings.Database.
            settings.AddSetting(SettingsConstants.MongoCustomConnectionString, $"mongodb://127.0.0.1:{Port}/{database}");
            var connectionSettings = new DataStoreConnectionProviderFactory()
                .CreateMongoDataStoreConnectionProvider(settings)
                .GetDataStoreConnectionSettings();
            return new MongoDataContext(connectionSettings);
        }

        public MongoDataProvider<T> CreateProvider<T>(string collection, IBsonDataModelRegistrar registrar = null) where T : class
        {
            return new MongoDataProvider<T>(CreateContext("tests"), collection, registrar);
        }

        public IMongoCollection<T> Collection<T>(string collection) => CreateContext("tests").Database.GetCollection<T>(collection);

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }

    /// <summary>
    /// The name must equal the string in each [Collection] attribute. xUnit then shares one fixture
    /// across those classes and does not run their tests in parallel.
    /// </summary>
    [CollectionDefinition(Name)]
    public class MongoServerCollection : ICollectionFixture<MongoServerFixture>
    {
        public const string Name = "MongoDB stand-in";
    }
}
