/*
 * Builds one MySQL connection string from the MySqlDBConfig options when constructed. It then
 * returns a new, unopened MySqlConnection for that string on every call, which the caller
 * disposes.
 */
using System.Data;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Repository.Models;

namespace Repository.Helper
{
    public interface IDatabaseHelper
    {
        IDbConnection GetConnection();
    }

    public class DatabaseHelper : IDatabaseHelper
    {
        private readonly string connectionString;

        public DatabaseHelper(IOptions<DBConfig> options)
        {
            MySqlDBConfig config = options.Value.MySqlDBConfig;
            // Root is used as the user id. uint.Parse makes construction throw when Port is
            // missing or not a number: "3306" parses, "" does not.
            connectionString = new MySqlConnectionStringBuilder
            {
                Server = config.Server,
                Port = uint.Parse(config.Port),
                UserID = config.Root,
                Password = config.Password,
                Database = config.Database,
                CharacterSet = "utf8mb4"
            }.ConnectionString;
        }

        /// <summary>
        /// 取得資料庫連線
        /// </summary>
        public IDbConnection GetConnection()
        {
            return new MySqlConnection(connectionString);
        }
    }
}
