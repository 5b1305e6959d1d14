/*
 * Builds SQL text from table names, where-clauses and column dictionaries, and runs it with Dapper
 * on connections handed out by IDatabaseHelper. Dictionary keys, stripped of a leading @, serve as
 * both column names and parameter names, so InsertSql, ToParameters and the SET lists line up.
 * Each public method opens its own connection. Multi-row writes go through InTransaction, which
 * runs an optional leading statement and then one action per row, committing only at the end.
 * Table names and sWhere go into the text as written, while values travel as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Repository.BaseRepository.Interface;
using Repository.Helper;

namespace Repository.BaseRepository.Implement
{
    public class BaseRepository : IBaseRepository
    {
        protected readonly IDatabaseHelper _databaseHelper;

        public BaseRepository(IDatabaseHelper databaseHelper)
        {
            _databaseHelper = databaseHelper;
        }

        /// <summary>
        /// 組出查詢語法: tableName 已是 SELECT 時照原樣使用
        /// </summary>
        protected static string BuildSelect(string tableName, string sWhere, string sOrderBy)
        {
            // The check ignores leading blanks and case, so " select id from t" is returned
            // unchanged and sWhere and sOrderBy are dropped. Otherwise ("device", "deleted = 0",
            // "priority") gives SELECT * FROM device WHERE deleted = 0 ORDER BY priority.
            if (tableName.TrimStart().StartsWith("select", System.StringComparison.OrdinalIgnoreCase))
            {
                return tableName;
            }
            var sql = $"SELECT * FROM {tableName}";
            if (!string.IsNullOrWhiteSpace(sWhere))
            {
                sql += $" WHERE {sWhere}";
            }
            if (!string.IsNullOrWhiteSpace(sOrderBy))
            {
                sql += $" ORDER BY {sOrderBy}";
            }
            return sql;
        }

        /// <summary>
        /// 欄位名稱 = 字典的 key 去掉開頭的 @
        /// </summary>
        protected static string Column(string key) => key.TrimStart('@');

        protected static DynamicParameters ToParameters(Dictionary<string, object> dict, DynamicParameters parameters = null)
        {
            parameters ??= new DynamicParameters();
            foreach (var pair in dict)
            {
                parameters.Add(Column(pair.Key), pair.Value);
            }
            return parameters;
        }

        protected static string InsertSql(Dictionary<string, object> dict, string tableName)
        {
            // For {"@name": "A", "priority": 3} and table t this gives INSERT INTO t (name,
            // priority) VALUES (@name, @priority). Column order follows the dictionary's key
            // order.
            var columns = dict.Keys.Select(Column).ToList();
            return $"INSERT INTO {tableName} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";
        }

        /// <summary>
        /// 在同一個交易中逐筆執行
        /// </summary>
        protected async Task InTransaction(List<Dictionary<string, object>> dicts, Func<IDbConnection, IDbTransaction, Dictionary<string, object>, Task> action, string before = null)
        {
            using IDbConnection conn = _databaseHelper.GetConnection();
            // Opened here because BeginTransaction needs an open connection; the plain query
            // methods leave opening and closing to Dapper.
            conn.Open();
            using IDbTransaction trans = conn.BeginTransaction();
            // before runs inside the same transaction, so a statement such as a table-wide DELETE
            // is undone together with the rows if any action fails.
            if (before != null)
            {
                await conn.ExecuteAsync(before, null, trans);
            }
            foreach (var dict in dicts)
            {
                await action(conn, trans, dict);
            }
            // Reached only after every action has finished. An exception skips it, and disposing
            // the uncommitted transaction rolls the work back. An empty list still commits before.
            trans.Commit();
        }

        protected static Task Insert(IDbConnection conn, IDbTransaction trans, Dictionary<string, object> dict, string tableName)
        {
            return conn.ExecuteAsync(InsertSql(dict, tableName), ToParameters(dict), trans);
        }

        public async Task<List<T>> GetAllAsync<T>(string sql, object param = null)
        {
            using IDbConnection conn = _databaseHelper.GetConnection();
            return (await conn.QueryAsync<T>(sql, param)).ToList();
        }

        public Task<List<T>> GetAllAsync<T>(string tableName, string sWhere, object param = null, string sOrderBy = "")
        {
            return GetAllAsync<T>(BuildSelect(tableName, sWhere, sOrderBy), param);
        }

        public async Task<T> GetOneAsync<T>(string sql, object param = null)
        {
            using IDbConnection conn = _databaseHelper.GetConnection();
            // When no row matches, the result is default(T), for example 0 for int and null for
            // reference types.
            return await conn.QueryFirstOrDefaultAsync<T>(sql, param);
        }

        public Task<T> GetOneAsync<T>(string tableName, string sWhere, object param = null, string sOrderBy = "")
        {
            return GetOneAsync<T>(BuildSelect(tableName, sWhere, sOrderBy), param);
        }

        public async Task AddOneByCustomTable(Dictionary<string, object> dict, string tableName)
        {
            using IDbConnection conn = _databaseHelper.GetConnection();
            await conn.ExecuteAsync(InsertSql(dict, tableName), ToParameters(dict));
        }

        public async Task<int> AddOneByCustomTableReturnId(Dictionary<string, object> dict, string tableName, bool returnId = true)
        {
            using IDbConnection conn = _databaseHelper.GetConnection();
            // ExecuteScalar takes the first value of the first result set, which is the SELECT's
            // because the INSERT returns none. LAST_INSERT_ID is per connection, so it has to run
            // on this same connection.
            return await conn.ExecuteScalarAsync<int>(InsertSql(dict, tableName) + "; SELECT LAST_INSERT_ID();", ToParameters(dict));
        }

        public Task AddMutiByCustomTable(List<Dictionary<string, object>> dicts, string tableName)
        {
            return InTransaction(dicts, (conn, trans, dict) => Insert(conn, trans, dict, tableName));
        }

        public async Task UpdateOneByCustomTable(Dictionary<string, object> dict, string tableName, string sWhere)
        {
            // Every key becomes a SET column. sWhere can only use parameters named after dict's
            // keys, since no other param is passed.
            var sets = dict.Keys.Select(k => $"{Column(k)} = @{Column(k)}");
            using IDbConnection conn = _databaseHelper.GetConnection();
            await conn.ExecuteAsync($"UPDATE {tableName} SET {string.Join(", ", sets)} WHERE {sWhere}", ToParameters(dict));
        }

        public async Task ExecuteSql(string sql, object param = null)
        {
            using IDbConnection conn = _databaseHelper.GetConnection();
            await conn.ExecuteAsync(sql, param);
        }

        /// <summary>
        /// 軟刪除: deleted = 1
        /// </summary>
        public Task DeleteOne(string guid, string tableName, string idName)
        {
            // Rows are only marked. HasExistsWithGuid still counts them, because it does not look
            // at deleted.
            return ExecuteSql($"UPDATE {tableName} SET deleted = 1 WHERE {idName} = @guid", new { guid });
        }

        public Task PurgeOneAsync<T>(T guid, string tableName, string idName)
        {
            return ExecuteSql($"DELETE FROM {tableName} WHERE {idName} = @guid", new { guid });
        }

        public Task PurgeOneByGuidWithCustomDBNameAndTable(string tableName, string sWhere)
        {
            return ExecuteSql($"DELETE FROM {tableName} WHERE {sWhere}");
        }

        public async Task<bool> HasExistsWithGuid(string guid, string tableName, string idName)
        {
            return await GetOneAsync<int>($"SELECT COUNT(*) FROM {tableName} WHERE {idName} = @guid", new { guid }) > 0;
        }

        public Task<int> GetCurrentPriority(string tableName)
        {
            // IFNULL turns an empty table's NULL into 0.
            return GetOneAsync<int>($"SELECT IFNULL(MAX(priority), 0) FROM {tableName}");
        }
    }
}
