// Stands in for the platform's SQL Server database, which cannot be had here: the SQL runs on
// SQLite (Microsoft.Data.Sqlite), in the database that the setting IAS_DATABASE names (an
// environment variable holding a connection string such as "Data Source=/tmp/ias.db").
// stubs/schema.sql creates its tables. T-SQL that SQLite does not know fails with SQLite's error.
using System;
using System.Data;
using System.Data.SqlClient;
using ApplicationSuite.Common.Interfaces;
using ApplicationSuite.Data.Database;
using Microsoft.Data.Sqlite;

namespace ApplicationSuite.Common.Interfaces
{
    public interface IIasDatabaseFactory
    {
        IasDatabase Create();
    }
}

namespace ApplicationSuite.Data.Database
{
    public class IasDatabase
    {
        private readonly string _connectionString;
        private readonly ILogger _logger;

        public IasDatabase(string connectionString, ILogger logger)
        {
            _connectionString = connectionString;
            _logger = logger;
        }

        public DataTable ExecuteQuery(string sql, params SqlParameter[] parameters)
        {
            return ExecuteQuery(sql, parameters, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Each parameter is copied by name and value, a Guid as its text.
        /// </summary>
        public DataTable ExecuteQuery(string sql, SqlParameter[] parameters, TimeSpan timeout)
        {
            _logger.Debug(sql);
            using (var connection = new SqliteConnection(_connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                command.CommandTimeout = (int)timeout.TotalSeconds;
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value is Guid ? parameter.Value.ToString() : parameter.Value);

                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), typeof(object));
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table;
            }
        }
    }

    public class IasDatabaseFactory : IIasDatabaseFactory
    {
        private readonly Legacy.LegacyIasDatabaseFactory _legacyFactory;

        /// <summary>
        /// The stand-in opens every database through the legacy factory, which logs for it.
        /// </summary>
        public IasDatabaseFactory(ILoggerFactory loggerFactory, Legacy.LegacyIasDatabaseFactory legacyFactory)
        {
            _legacyFactory = legacyFactory;
        }

        public IasDatabase Create()
        {
            return _legacyFactory.Create();
        }
    }
}

namespace ApplicationSuite.Data.Legacy
{
    public class LegacyIasDatabaseFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public LegacyIasDatabaseFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public IasDatabase Create()
        {
            return new IasDatabase(Environment.GetEnvironmentVariable("IAS_DATABASE"), _loggerFactory.GetLogger());
        }
    }
}
