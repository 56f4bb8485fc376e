using Npgsql;

namespace NpgsqlTeszt1
{
    public static class PostgresHelper
    {
        /// <summary>
        /// Builds the Npgsql connection string for the given server, database and login.
        /// </summary>
        public static string GetConnectionString(string host, int port, string database, string user, string password)
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = port,
                Database = database,
                Username = user,
                Password = password
            };
            return builder.ConnectionString;
        }
    }
}
