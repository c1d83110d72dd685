/*
 * Before the first test of the "Database" collection, points DataStore at PostgreSQL, drops and
 * recreates the public schema, then runs Schema.sql from the test output folder, so every run
 * starts on the same empty tables.
 */
using System;
using System.IO;
using GalneZo.Common.DataAccess;
using Xunit;

namespace GalneZo.Common.Tests
{
    // Points DataStore at the test database (GALNEZO_TEST_CONNECTION) and lays the shipped schema anew.
    public class DatabaseFixture
    {
        public DatabaseFixture()
        {
            UsePostgresql();
            using (var connection = DataStore.GetConnection())
            {
                connection.Open();
                // CASCADE removes every object inside public, leaving nothing from earlier runs.
                using (var command = DataStore.GetCommand("DROP SCHEMA public CASCADE; CREATE SCHEMA public;", connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // The run counts as good only when RunSqlScript returns an empty collection.
            Assert.Empty(DataStore.RunSqlScript(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        }

        // The VistaDB tests point DataStore back here after each test.
        public static void UsePostgresql()
        {
            // The environment variable wins; without it a local database with fixed credentials is
            // used.
            var connectionString = Environment.GetEnvironmentVariable("GALNEZO_TEST_CONNECTION")
                ?? "Host=127.0.0.1;Username=galnezo;Password=galnezo;Database=galnezo_test";
            DataStore.SetConnectionString(connectionString, DataProvider.Postgresql);
        }
    }

    /// <summary>
    /// xUnit builds one DatabaseFixture for every class marked with this collection and runs those
    /// classes one after another.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
