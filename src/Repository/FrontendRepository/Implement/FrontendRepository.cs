/*
 * Applies delivered rows to a named table, each row a dictionary from column (optionally
 * @-prefixed) to value. Adds go straight to the base insert methods. Update, replace and delete
 * build their WHERE from the row's own primary-key columns and run through the base InTransaction,
 * so a list is written all or nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Repository.FrontendRepository.Interface;
using Repository.Helper;

namespace Repository.FrontendRepository.Implement
{
    public class FrontendRepository : Repository.BaseRepository.Implement.BaseRepository, IFrontendRepository
    {
        public FrontendRepository(IDatabaseHelper databaseHelper) : base(databaseHelper)
        {
        }

        /// <summary>
        /// 主鍵欄位的條件, 例: id = @id AND code = @code
        /// </summary>
        private static string KeyWhere(List<string> primaryKeys, Dictionary<string, object> dict)
        {
            // Keeps the row's columns that appear in primaryKeys, compared without regard to case,
            // in the dictionary's key order. With primaryKeys ["ID"] and row {"@id": 1, "name":
            // "x"} this gives id = @id. A row needs at least one key column, or the WHERE is left
            // empty and the statement fails.
            var keys = dict.Keys.Select(Column).Where(c => primaryKeys.Contains(c, StringComparer.OrdinalIgnoreCase));
            return string.Join(" AND ", keys.Select(c => $"{c} = @{c}"));
        }

        private static Task Update(IDbConnection conn, IDbTransaction trans, List<string> primaryKeys, Dictionary<string, object> dict, string tableName)
        {
            // Key columns are left out of SET, so the same row gives UPDATE t SET name = @name
            // WHERE id = @id. A row made only of key columns gets an empty SET and fails.
            var sets = dict.Keys.Select(Column).Where(c => !primaryKeys.Contains(c, StringComparer.OrdinalIgnoreCase)).Select(c => $"{c} = @{c}");
            return conn.ExecuteAsync($"UPDATE {tableName} SET {string.Join(", ", sets)} WHERE {KeyWhere(primaryKeys, dict)}", ToParameters(dict), trans);
        }

        private static Task Purge(IDbConnection conn, IDbTransaction trans, List<string> primaryKeys, Dictionary<string, object> dict, string tableName)
        {
            return conn.ExecuteAsync($"DELETE FROM {tableName} WHERE {KeyWhere(primaryKeys, dict)}", ToParameters(dict), trans);
        }

        public Task AddOneFromDataDelivery(int id, List<string> primaryKeys, Dictionary<string, object> dict, string tableName)
        {
            return AddOneByCustomTable(dict, tableName);
        }

        public Task AddMutiFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName)
        {
            return AddMutiByCustomTable(dicts, tableName);
        }

        public Task UpdateOneFromDataDelivery(int id, List<string> primaryKeys, Dictionary<string, object> dict, string tableName)
        {
            return UpdateListFromDataDelivery(id, primaryKeys, new List<Dictionary<string, object>> { dict }, tableName);
        }

        public Task UpdateListFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName)
        {
            // One transaction for the whole list, so a failing row also undoes the rows updated
            // before it.
            return InTransaction(dicts, (conn, trans, dict) => Update(conn, trans, primaryKeys, dict, tableName));
        }

        public Task PurgeSpecifyInsertFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName)
        {
            return InTransaction(dicts, async (conn, trans, dict) =>
            {
                // Deleting by key before inserting replaces a matching row instead of adding a
                // second one next to it.
                await Purge(conn, trans, primaryKeys, dict, tableName);
                await Insert(conn, trans, dict, tableName);
            });
        }

        public Task PurgeAllInsertFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName)
        {
            // The table is emptied and refilled in one transaction. An empty list leaves the table
            // empty once committed.
            return InTransaction(dicts, (conn, trans, dict) => Insert(conn, trans, dict, tableName), $"DELETE FROM {tableName}");
        }

        public Task PurgeOneFromDataDelivery(int id, List<string> primaryKeys, Dictionary<string, object> dict, string tableName)
        {
            // A single row goes through InTransaction only so that it can reuse Purge, which needs
            // a connection and a transaction.
            return InTransaction(new List<Dictionary<string, object>> { dict }, (conn, trans, row) => Purge(conn, trans, primaryKeys, row, tableName));
        }
    }
}
