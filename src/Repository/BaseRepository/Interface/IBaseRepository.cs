/*
 * Shared data-access contract inherited by the frontend and backend repositories. It covers typed
 * queries by raw SQL or by table plus where-clause, dictionary-driven inserts and updates, soft
 * and hard deletes, an existence count and the highest priority.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Repository.BaseRepository.Interface
{
    public interface IBaseRepository
    {
        /// <summary>
        /// Runs sql as written, with param supplying its @ values.
        /// </summary>
        Task<List<T>> GetAllAsync<T>(string sql, object param = null);
        /// <summary>
        /// 取得資料表多筆資料; tableName 為完整 SELECT 時照原樣執行
        /// </summary>
        Task<List<T>> GetAllAsync<T>(string tableName, string sWhere, object param = null, string sOrderBy = "");
        Task<T> GetOneAsync<T>(string sql, object param = null);
        Task<T> GetOneAsync<T>(string tableName, string sWhere, object param = null, string sOrderBy = "");
        Task AddOneByCustomTable(Dictionary<string, object> dict, string tableName);
        /// <summary>
        /// The int is LAST_INSERT_ID read on the connection that did the insert.
        /// </summary>
        Task<int> AddOneByCustomTableReturnId(Dictionary<string, object> dict, string tableName, bool returnId = true);
        Task AddMutiByCustomTable(List<Dictionary<string, object>> dicts, string tableName);
        Task UpdateOneByCustomTable(Dictionary<string, object> dict, string tableName, string sWhere);
        Task ExecuteSql(string sql, object param = null);
        Task DeleteOne(string guid, string tableName, string idName);
        Task PurgeOneAsync<T>(T guid, string tableName, string idName);
        Task PurgeOneByGuidWithCustomDBNameAndTable(string tableName, string sWhere);
        Task<bool> HasExistsWithGuid(string guid, string tableName, string idName);
        Task<int> GetCurrentPriority(string tableName);
    }
}
