/*
 * Applies a pushed batch of rows to a frontend database table and then stores any uploaded files
 * under a configured root folder. The lower-cased Mode decides two things: whether TargetData is
 * parsed as one JSON object or as an array of objects, and which repository method gets the rows.
 * Each repository call also gets the target table's key column names, looked up from the schema
 * first. Files are deleted and written only through ResolveInFileStore, which throws when a path
 * leaves fileSaveAsPath. An exception at any step returns 400 with code "9999"; otherwise the
 * result is 200 with "0000".
 */
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FrontendWebApi.ApiControllers
{
    public class ReceiveDataDeliveryController : Controller
    {
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;
        private readonly ILogger<ReceiveDataDeliveryController> logger;
        /// <summary>
        /// Root folder for saved files, read once per controller instance; when null or empty,
        /// ResolveInFileStore falls back to the process's current directory.
        /// </summary>
        private string fileSaveAsPath = "";

        public ReceiveDataDeliveryController(ILogger<ReceiveDataDeliveryController> logger, IBackendRepository backendRepository, IFrontendRepository frontendRepository, IConfiguration configuration)
        {
            this.logger = logger;
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
            // GetValue returns null when the key is absent, which ResolveInFileStore treats like
            // an empty setting.
            fileSaveAsPath = configuration.GetValue<string>("FileSaveASPath");
        }

        public class ReceiveData
        {
            public int Id { get; set; }

            public string TargetTable { get; set; }

            public string Mode { get; set; }

            /// <summary>
            /// JSON text: a single object for insert, update, delete and purge; an array of objects
            /// for the four modes listed in insert_list.
            /// </summary>
            public string TargetData { get; set; }
            public List<FileInfo> FileInfos { get; set; }
        }

        /// <summary>
        /// Inside this controller the simple name FileInfo means this nested class, not
        /// System.IO.FileInfo, even though System.IO is imported.
        /// </summary>
        public class FileInfo
        {
            public string Folder { get; set; }
            /// <summary>
            /// When set, the file with this name in Folder is deleted before FileName is written,
            /// so a rename replaces the old file.
            /// </summary>
            public string OriginalFileName { get; set; }
            public string FileName { get; set; }
            public IFormFile File { get; set; }
        }

        /// <summary>
        /// 收送出後端的資料
        /// </summary>
        /// <param name="receiveData"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/ReceiveDataDelivery/GetData")]
        public async Task<ActionResult<ApiResult<string>>> GetData(ReceiveData receiveData)
        {
            ApiResult<string> apiResult = new ApiResult<string>(null);
            // Modes whose TargetData is an array; any other mode is parsed as a single object.
            var insert_list = new List<string>() { "insert_list", "update_list", "purge_specify_insert", "purge_all_insert" };
            try
            {
                // An empty TargetData skips every database step, but the files below are still
                // processed.
                if (!string.IsNullOrEmpty(receiveData.TargetData))
                {
                    var targetDataDic = new Dictionary<string, object>();
                    var targetDataListDic = new List<Dictionary<string, object>>();
                    // A null Mode throws here and the request ends in the catch block with code
                    // "9999".
                    if (!insert_list.Contains(receiveData.Mode.ToLower()))
                    {
                        targetDataDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(receiveData.TargetData);
                    }
                    else
                    {
                        targetDataListDic = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(receiveData.TargetData);
                    }

                    string sql = @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE 
                                    WHERE TABLE_SCHEMA = 'taipei_dome'
                                        AND TABLE_NAME = @TargetTable
                                    ORDER BY COLUMN_NAME";
                    // Column names come back sorted by name; a table with no key constraints gives
                    // an empty list, which is still passed on.
                    var getPK = await frontendRepository.GetAllAsync<string>(sql, new { TargetTable = receiveData.TargetTable });

                    // Matching is case-insensitive, so "Insert_List" is handled as insert_list.
                    // Update and delete go to the same repository method. An unrecognized mode
                    // writes nothing and still returns "0000".
                    switch (receiveData.Mode.ToLower())
                    {
                        case "insert":
                            await frontendRepository.AddOneFromDataDelivery(receiveData.Id, getPK, targetDataDic, receiveData.TargetTable);
                            break;
                        case "insert_list":
                            await frontendRepository.AddMutiFromDataDelivery(receiveData.Id, getPK, targetDataListDic, receiveData.TargetTable);
                            break;
                        case "update":
                        case "delete":
                            await frontendRepository.UpdateOneFromDataDelivery(receiveData.Id, getPK, targetDataDic, receiveData.TargetTable);
                            break;
                        case "update_list":
                            await frontendRepository.UpdateListFromDataDelivery(receiveData.Id, getPK, targetDataListDic, receiveData.TargetTable);
                            break;
                        case "purge_specify_insert":
                            await frontendRepository.PurgeSpecifyInsertFromDataDelivery(receiveData.Id, getPK, targetDataListDic, receiveData.TargetTable);
                            break;
                        case "purge_all_insert":
                            await frontendRepository.PurgeAllInsertFromDataDelivery(receiveData.Id, getPK, targetDataListDic, receiveData.TargetTable);
                            break;
                        case "purge":
                            await frontendRepository.PurgeOneFromDataDelivery(receiveData.Id, getPK, targetDataDic, receiveData.TargetTable);
                            break;
                        default:
                            break;
                    }
                }

                // Files are handled only when the list exists and has entries, whatever happened
                // with TargetData.
                if ((receiveData.FileInfos != null) && (receiveData.FileInfos.Count > 0))
                {
                    FolderFunction folder = new FolderFunction();
                    string fileFullName;
                    foreach (var fileinfo in receiveData.FileInfos)
                    {
                        if (!string.IsNullOrEmpty(fileinfo.OriginalFileName))
                        {
                            folder.DeleteFile(ResolveInFileStore(fileinfo.Folder, fileinfo.OriginalFileName));
                        }

                        // Ensures the target folder exists before the FileStream below opens a
                        // file inside it.
                        folder.CreateFolder(ResolveInFileStore(fileinfo.Folder), 0);
                        fileFullName = ResolveInFileStore(fileinfo.Folder, fileinfo.FileName);
                        // FileMode.Create overwrites a file that already has the same name.
                        using (var SaveAsStream = new FileStream(fileFullName, FileMode.Create))
                        {
                            // A missing File part makes this throw, and the request returns
                            // "9999".
                            fileinfo.File.CopyTo(SaveAsStream);
                        }
                    }
                }

                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                // Logs the full exception, stack trace included, before the 400 response.
                logger.LogError($"【ReceiveDataDelivery/GetData】" + ex.ToString());
                return BadRequest(apiResult);
            }

            return Ok(apiResult);
        }

        /// <summary>
        /// Combines parts under the storage root and returns the normalized absolute path. With
        /// root /data/store, ("img","a.png") gives /data/store/img/a.png. ("..","x") resolves to
        /// /data/x and throws. A rooted part such as "/etc" makes Path.Combine drop the root, so
        /// that throws too. A null part makes Path.Combine throw.
        /// </summary>
        private string ResolveInFileStore(params string[] parts)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(fileSaveAsPath) ? "." : fileSaveAsPath);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, Path.Combine(parts)));
            // The trailing separator stops a sibling such as /data/storeX from passing the prefix
            // test for /data/store.
            var basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The root itself is accepted, for example when an empty Folder is passed to
            // CreateFolder. The comparison ignores case.
            if (!string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path is outside the file store.");
            }
            return fullPath;
        }


    }
}
