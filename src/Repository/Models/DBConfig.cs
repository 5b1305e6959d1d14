/*
 * Shape of the DBConfig settings section: two blocks with the same fields (server, port, user as
 * Root, password, database), all strings. Port is parsed into a number only where a connection
 * string is built.
 */
namespace Repository.Models
{
    public class DBConfig
    {
        public MSSqlDBConfig MSSqlDBConfig { get; set; }
        public MySqlDBConfig MySqlDBConfig { get; set; }
    }

    public class MSSqlDBConfig
    {
        public string Server { get; set; }
        public string Port { get; set; }
        public string Root { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
    }

    public class MySqlDBConfig
    {
        public string Server { get; set; }
        public string Port { get; set; }
        public string Root { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
    }
}
