/*
 * Contract for applying delivered rows to a named table: add one or many, update by primary-key
 * columns, replace matching rows, replace the whole table, or delete one row. Every method takes
 * an id, the key column names, the row dictionaries and the table name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Repository.BaseRepository.Interface;

namespace Repository.FrontendRepository.Interface
{
    public interface IFrontendRepository : IBaseRepository
    {
        Task AddOneFromDataDelivery(int id, List<string> primaryKeys, Dictionary<string, object> dict, string tableName);
        Task AddMutiFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName);
        Task UpdateOneFromDataDelivery(int id, List<string> primaryKeys, Dictionary<string, object> dict, string tableName);
        Task UpdateListFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName);
        Task PurgeSpecifyInsertFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName);
        Task PurgeAllInsertFromDataDelivery(int id, List<string> primaryKeys, List<Dictionary<string, object>> dicts, string tableName);
        Task PurgeOneFromDataDelivery(int id, List<string> primaryKeys, Dictionary<string, object> dict, string tableName);
    }
}
