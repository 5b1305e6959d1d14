/*
 * Handles the graph management API: graph layers are rows of the variable table whose system_type
 * is graph_manage_layer, and graph records are rows of graph_manage, each with an optional
 * original file and an optional completion file kept under wwwroot/upload/graph_manage. The layer
 * actions list, add, rename and soft-delete layers, and the record actions list, read,
 * soft-delete, edit and create records. Every action returns an ApiResult whose Code is 0000 on
 * success and 9999 when an exception is caught and logged with the controller and action names.
 * Validation and lookup failures return 0001 or 0002, and soft deletes set deleted = 1 and stamp
 * updated_at and updated_by from myUser.
 */
using Repository.BackendRepository.Interface;
using System;
using System.Collections.Generic;
using Repository.FrontendRepository.Interface;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using FrontendWebApi.Models;
using System.Threading.Tasks;
using Repository.BaseRepository.Interface;
using Microsoft.Extensions.Logging;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Logger, controllerName, actionName and myUser are not declared in this class; every action
    /// uses them through the base controller.
    /// </summary>
    public class GraphManageController : MyBaseApiController<GraphManageController>
    {
        /// <summary>
        /// All reads and writes in the shown actions go through this repository.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;
        //系統參數的圖資管理分類
        private string graph_manage_layer = "graph_manage_layer";
        private string graph_manage_layer1 = "graph_manage_layer1";
        private string graph_manage_layer2 = "graph_manage_layer2";
        /// <summary>
        /// Saved upload names are stored in the database as bare file names, and each action joins
        /// them onto this folder to write or delete the file.
        /// </summary>
        private string graphManageFileSaveAsPath = "";

        public GraphManageController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
            // The path is resolved against the process's current directory. For example, with a
            // current directory of /app it becomes /app/wwwroot/upload/graph_manage.
            this.graphManageFileSaveAsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "upload", "graph_manage");
        }

        /// <summary>
        /// Returns every non-deleted layer row in id order. The literal system_type in the query is
        /// the same text as the graph_manage_layer field.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<Variable>>> VarList()
        {
            var apiResult = new ApiResult<List<Variable>>();

            List<Variable> variableList = new List<Variable>();
            try
            {
                string sql = @"select * from variable 
                                    where system_type = 'graph_manage_layer' and deleted = 0
                                    order by id asc";

                // When no layers exist, the result is an empty list and the Code is still 0000.
                variableList = await backendRepository.GetAllAsync<Variable>(sql);

                apiResult.Code = "0000";
                apiResult.Data = variableList;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Adds a layer row whose priority sits one above the current highest layer priority, and
        /// returns the new row id as text.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<string>> SaveVar([FromBody] GraphVar gv)
        {
            var apiResult = new ApiResult<string>();

            try
            {
                Dictionary<string, object> variable = new Dictionary<string, object>();
                // The highest system_priority comes back as a string. If it is "5", the new row
                // gets 6; if there are no layers, the null becomes "0" and the new row gets 1. A
                // non-numeric value makes int.Parse throw, which the catch turns into 9999.
                string priority = backendRepository.GetOneAsync<string>(@"select system_priority from variable where system_type = @graph_manage_layer and deleted = 0 order by system_priority desc limit 1", new { graph_manage_layer = this.graph_manage_layer }).Result;

                variable.Add("@deleted", 0);
                variable.Add("@system_type", this.graph_manage_layer);
                variable.Add("@system_key", gv.system_key);
                variable.Add("@system_parent_id", gv.system_parent_id);
                variable.Add("@system_remark", "圖資管理-" + gv.system_key);
                variable.Add("@system_priority", int.Parse(priority ?? "0") + 1);
                variable.Add("@created_by", this.myUser.userinfo_guid);
                variable.Add("@created_at", DateTime.Now);

                // The dictionary keys carry the @ prefix used for the column parameters of the
                // insert into variable. The returned id becomes Data.
                int insertId = await backendRepository.AddOneByCustomTableReturnId(variable, "variable", true);
                apiResult.Code = "0000";
                apiResult.Data = insertId.ToString();
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string log = JsonSerializer.Serialize(gv);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + log);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Renames a layer by changing only system_key. The parent, priority and remark set by
        /// SaveVar are left as they were.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<string>> EditVar([FromBody] GraphVar gv)
        {
            var apiResult = new ApiResult<string>();

            // This lookup runs before the try block, so an exception here is not turned into a
            // 9999 result. A missing or deleted row gives 0002, with the text in Data rather than
            // Msg.
            GraphInsInfo graphVar = await backendRepository.GetOneAsync<GraphInsInfo>("select * from variable where id = @id and deleted = 0", new { id = gv.id });
            if (graphVar == null)
            {
                apiResult.Code = "0002";
                apiResult.Data = "無法找到圖資";
                return apiResult;
            }

            try
            {
                Dictionary<string, object> variable = new Dictionary<string, object>();

                variable.Add("@system_key", gv.system_key);
                variable.Add("@updated_by", this.myUser.userinfo_guid);
                variable.Add("@updated_at", DateTime.Now);

                // The row is selected by building the condition from the numeric id, and only the
                // three listed columns are written.
                await backendRepository.UpdateOneByCustomTable(variable, "variable", "id = " + gv.id.ToString());

                apiResult.Code = "0000";
                apiResult.Data = "編輯成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string log = JsonSerializer.Serialize(gv);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + log);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Soft-deletes a layer row and returns 0000 even when no row matches. Graph records that
        /// still point at the layer are not changed, but GraManList and GraManRead stop returning
        /// them because both join only on non-deleted layers.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<string>> DelVar([FromBody] GraphVar gv)
        {
            var apiResult = new ApiResult<string>();

            try
            {
                string sql = @"UPDATE variable SET deleted = 1, updated_at = @time, updated_by = @user WHERE id = @id";
                var para = new { id = gv.id, time = DateTime.Now, user = this.myUser.userinfo_guid };

                await backendRepository.ExecuteSql(sql, para);

                apiResult.Code = "0000";
                apiResult.Data = "刪除成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Lists the non-deleted records of one layer, optionally filtered by a keyword.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<GraphList>>> GraManList([FromBody] GraphInfo gi)
        {
            var apiResult = new ApiResult<List<GraphList>>();

            List<GraphList> gm = new List<GraphList>();
            try
            {
                // The keyword is wrapped for a substring LIKE match. For example, "A1" becomes
                // "%A1%" and matches a code of "XA12". When the keyword is null, the "%%" value is
                // built but the branch taken below never uses it.
                var para = new
                {
                    layer_id = gi.layer_id,
                    graph_manage_layer = this.graph_manage_layer,
                    keyWord = "%" + gi.keyWord + "%"
                };

                // Null or empty keywords take the unfiltered branch, while a whitespace-only
                // keyword still goes through the LIKE filter.
                if (gi.keyWord != null && !string.IsNullOrEmpty(gi.keyWord))
                {
                    // The join on v1 does not reference gm columns. It only confirms that
                    // @layer_id names a live layer, so an unknown, deleted or other-type layer
                    // yields an empty list. Matching covers the code, the name and both original
                    // file names, with rows ordered by ascending priority and then newest first.
                    string sql = @"SELECT gm.*
                                    FROM graph_manage gm
                                    JOIN variable v1 ON v1.id = @layer_id and v1.system_type = @graph_manage_layer and v1.deleted = 0
                                    WHERE gm.deleted = 0 and gm.layer_id = @layer_id
                                            AND (gm.code like @keyWord OR gm.name like @keyWord OR gm.oriOrgName like @keyWord OR gm.donOrgName like @keyWord)
                                    ORDER BY gm.priority, gm.created_at desc";

                    gm = await backendRepository.GetAllAsync<GraphList>(sql, para);
                }
                else
                {
                    string sql = @"SELECT gm.*
                                    FROM graph_manage gm
                                    JOIN variable v1 ON v1.id = @layer_id and v1.system_type = @graph_manage_layer and v1.deleted = 0
                                    WHERE gm.deleted = 0 and gm.layer_id = @layer_id
                                    ORDER BY gm.priority, gm.created_at desc";

                    gm = await backendRepository.GetAllAsync<GraphList>(sql, para);
                }

                apiResult.Code = "0000";
                apiResult.Data = gm;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Reads one non-deleted record, and only while the layer it belongs to is still a live
        /// graph layer.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<GraphList>> GraManRead([FromBody] GraphInfo gi)
        {
            var apiResult = new ApiResult<GraphList>();

            GraphList gl = new GraphList();
            try
            {
                // The layer id is converted to characters before it is compared with gm.layer_id,
                // which ties each record to its own layer row.
                string sql = @"SELECT gm.*
                                    FROM graph_manage gm
                                    JOIN variable v1 ON convert(v1.id, nchar) = gm.layer_id and v1.system_type = @graph_manage_layer and v1.deleted = 0
                                    WHERE gm.id = @id AND gm.deleted = 0
                                    ORDER BY gm.priority, gm.created_at desc";

                var para = new
                {
                    id = gi.id,
                    graph_manage_layer = this.graph_manage_layer
                };

                gl = await backendRepository.GetOneAsync<GraphList>(sql, para);
                // Null covers a missing id, a deleted record and a record whose layer is deleted.
                // All three return 0002 with the text in Msg.
                if (gl == null)
                {
                    apiResult.Code = "0002";
                    apiResult.Msg = "找不到圖資";
                    return apiResult;
                }

                apiResult.Code = "0000";
                apiResult.Data = gl;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Soft-deletes one record without checking that it exists. Its saved files stay in the
        /// upload folder.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<string>> DelOneGraMan([FromBody] GraphInfo gi)
        {
            var apiResult = new ApiResult<string>();

            try
            {
                string sql = @"UPDATE graph_manage SET deleted = 1, updated_at = @time, updated_by = @user WHERE id = @id";
                var para = new { id = gi.id, time = DateTime.Now, user = this.myUser.userinfo_guid };

                await backendRepository.ExecuteSql(sql, para);

                apiResult.Code = "0000";
                apiResult.Data = "刪除成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Updates a record from form data. Each of the two file slots can be kept, cleared or
        /// replaced, and old files are deleted when the client's saved name no longer matches the
        /// stored one.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<string>> EdtOneGraMan([FromForm] GraphInsInfo gii)
        {
            var apiResult = new ApiResult<string>();

            try
            {
                // A literal "null" string in a form field is treated as absent, so the null checks
                // below can tell whether a file name was sent.
                if (gii.oriOrgName == "null") gii.oriOrgName = null;
                if (gii.donOrgName == "null") gii.donOrgName = null;
                if (gii.oriSavName == "null") gii.oriSavName = null;
                if (gii.donSavName == "null") gii.donSavName = null;

                // A record's own id is excluded so it can keep its code. Another live record with
                // the same code in the same layer stops the edit with 0002.
                string conditions = "deleted = 0 and id != @id and code = @code and layer_id = @layer_id";
                GraphInsInfo GraManRepeat = await backendRepository.GetOneAsync<GraphInsInfo>("graph_manage", conditions, new { id = gii.id, code = gii.code, layer_id = gii.layer_id });

                if (GraManRepeat != null)
                {
                    apiResult.Code = "0002";
                    apiResult.Data = "無法找到圖資";
                    return apiResult;
                }

                conditions = "deleted = 0 AND id = @id";
                // The stored row supplies the current saved names and sizes, which are compared
                // against the client's values below; a missing row returns 0001.
                GraphInsInfo gio = await backendRepository.GetOneAsync<GraphInsInfo>("graph_manage", conditions, new { id = gii.id });
                if (gio == null)
                {
                    apiResult.Code = "0001";
                    apiResult.Data = "無法找到圖資";
                    return apiResult;
                }

                // The extension check applies only to a slot that has both a name and an uploaded
                // file. Path.GetExtension keeps the dot, so "plan.pdf" is checked as ".pdf".
                if ((gii.oriOrgName != null && gii.oriFile != null && !FolderFunction.AllowedExtensions.Contains(Path.GetExtension(gii.oriOrgName)))
                    || (gii.donOrgName != null && gii.donFile != null && !FolderFunction.AllowedExtensions.Contains(Path.GetExtension(gii.donOrgName))))
                {
                    apiResult.Code = "0002";
                    apiResult.Data = "不允許的檔案類型";
                    return apiResult;
                }

                Dictionary<string, object> graph_manage = new Dictionary<string, object>();

                Guid newGuid = Guid.NewGuid();
                string fileSavName;
                // The size starts from the stored value, so an untouched file keeps its recorded
                // size.
                long? oriSizae = gio.oriSize ?? null;

                // The client's oriSavName describes the file it expects to keep. If the client
                // cleared it or sent a different name, the stored file is deleted and its size
                // reset; for example, a stored "x.pdf" with null from the client deletes x.pdf.
                // Path.GetFileName keeps only the name part of the stored value.
                if (gio.oriSavName != null && gii.oriSavName != gio?.oriSavName)
                {
                    //移除舊的原始檔圖資
                    FolderFunction FolDel = new FolderFunction();
                    FolDel.DeleteFile(Path.Combine(graphManageFileSaveAsPath, Path.GetFileName(gio?.oriSavName)));
                    oriSizae = null;
                }
                // Unless a new file arrives, the saved name written back is the client's value
                // reduced to a file name, which becomes null after a clear.
                fileSavName = Path.GetFileName(gii?.oriSavName);

                // A new upload is saved under a fresh GUID plus the original extension, and
                // FileMode.Create replaces any file of that name. The size becomes the uploaded
                // length.
                if (gii.oriOrgName != null && gii.oriFile != null)
                {
                    fileSavName = newGuid.ToString() + Path.GetExtension(gii.oriOrgName);

                    string filePath = Path.Combine(graphManageFileSaveAsPath, fileSavName);
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        gii.oriFile.CopyTo(stream);
                    }
                    oriSizae = gii.oriFile.Length;
                }

                // All three original-file columns are always written, so a cleared slot also
                // empties its columns in the table.
                graph_manage.Add("@oriSize", oriSizae);
                graph_manage.Add("@oriOrgName", gii.oriOrgName);
                graph_manage.Add("@oriSavName", fileSavName);

                // The completion file follows the same keep, clear or replace steps, with its own
                // GUID so the two uploads never share a name.
                fileSavName = Path.GetFileName(gii?.donSavName);
                newGuid = Guid.NewGuid();
                long? donSizae = gio.donSize ?? null;

                // As with the original file, a client donSavName that differs from the stored name
                // deletes the stored completion file and resets its size.
                if (gio.donSavName != null && gii.donSavName != gio.donSavName)
                {
                    //移除舊的完工檔圖資
                    FolderFunction FolDel = new FolderFunction();
                    FolDel.DeleteFile(Path.Combine(graphManageFileSaveAsPath, Path.GetFileName(gio.donSavName)));
                    donSizae = null;
                }

                // A completion upload needs both its name and its file, as in the extension check
                // above.
                if (gii.donOrgName != null && gii.donFile != null)
                {
                    fileSavName = newGuid.ToString() + Path.GetExtension(gii.donOrgName);

                    string filePath = Path.Combine(graphManageFileSaveAsPath, fileSavName);
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        gii.donFile.CopyTo(stream);
                    }
                    donSizae = gii.donFile.Length;
                }

                // The completion-file columns are always written, as the original-file columns
                // are.
                graph_manage.Add("@donSize", donSizae);
                graph_manage.Add("@donOrgName", gii.donOrgName);
                graph_manage.Add("@donSavName", fileSavName);

                // layer_id is written from the form, so an edit can move a record to another
                // layer; the duplicate check above already ran against that target layer.
                graph_manage.Add("@code", gii.code);
                graph_manage.Add("@name", gii.name);
                graph_manage.Add("@layer_id", gii.layer_id);
                graph_manage.Add("@updated_at", DateTime.Now);
                graph_manage.Add("@updated_by", myUser.userinfo_guid);

                // The update is keyed on the posted id that was confirmed above to exist.
                await backendRepository.UpdateOneByCustomTable(graph_manage, "graph_manage", "id = " + gii.id.ToString());

                apiResult.Code = "0000";
                apiResult.Data = "修改成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string log = JsonSerializer.Serialize(gii);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + log);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Creates a record, saves any uploaded files under GUID names, and gives it a priority
        /// after all existing records.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<string>> SaveGraMan([FromForm]GraphInsInfo gii)
        {
            var apiResult = new ApiResult<string>();

            try
            {
                // Only the original names are normalised here, because this action has no saved
                // names to compare.
                if (gii.oriOrgName == "null") gii.oriOrgName = null;
                if (gii.donOrgName == "null") gii.donOrgName = null;

                string conditions = "deleted = 0 AND code = @code AND layer_id = @layer_id";
                // A new code must be unique among live records of the same layer; a duplicate
                // returns 0002.
                GraphInsInfo GraManRepeat = await backendRepository.GetOneAsync<GraphInsInfo>("graph_manage", conditions, new { code = gii.code, layer_id = gii.layer_id });

                if (GraManRepeat != null)
                {
                    apiResult.Code = "0002";
                    apiResult.Data = "已有相同的編碼";
                    return apiResult;
                }

                // Unlike the edit action, the extension is checked whenever a name is present,
                // whether or not a file arrived with it.
                if ((gii.oriOrgName != null && !FolderFunction.AllowedExtensions.Contains(Path.GetExtension(gii.oriOrgName)))
                    || (gii.donOrgName != null && !FolderFunction.AllowedExtensions.Contains(Path.GetExtension(gii.donOrgName))))
                {
                    apiResult.Code = "0002";
                    apiResult.Data = "不允許的檔案類型";
                    return apiResult;
                }

                Dictionary<string, object> graph_manage = new Dictionary<string, object>();

                // The upload folder is created only when at least one file name is given.
                if (gii.oriOrgName != null || gii.donOrgName != null)
                {
                    if (!Directory.Exists(graphManageFileSaveAsPath))
						Directory.CreateDirectory(graphManageFileSaveAsPath);
                    
                    Guid newGuid;
                    string oriSavName;
                    // Each file slot adds its size, original name and saved name only when its
                    // name is present, so a slot with no file leaves those columns out of the
                    // insert.
                    if (gii.oriOrgName != null)
                    {
                        newGuid = Guid.NewGuid();
                        oriSavName = newGuid.ToString() + Path.GetExtension(gii.oriOrgName);

                        string filePath = Path.Combine(graphManageFileSaveAsPath, oriSavName); 
                        using (var stream = new FileStream(filePath, FileMode.Create))
                        {
                            gii.oriFile.CopyTo(stream);
                        }

                        graph_manage.Add("@oriSize", gii.oriFile.Length);
                        graph_manage.Add("@oriOrgName", gii.oriOrgName);
                        graph_manage.Add("@oriSavName", oriSavName);
                    }

                    string donSavName;
                    // The completion file gets its own GUID and is written the same way as the
                    // original file.
                    if (gii.donOrgName != null)
                    {
                        newGuid = Guid.NewGuid();
                        donSavName = newGuid.ToString() + Path.GetExtension(gii.donOrgName);

                        string filePath = Path.Combine(graphManageFileSaveAsPath, donSavName);
                        using (var stream = new FileStream(filePath, FileMode.Create))
                        {
                            gii.donFile.CopyTo(stream);
                        }
                        graph_manage.Add("@donSize", gii.donFile.Length);
                        graph_manage.Add("@donOrgName", gii.donOrgName);
                        graph_manage.Add("@donSavName", donSavName);
                    }
                }

                //取得目前最大的優先度
                int priorityMax = await backendRepository.GetCurrentPriority("graph_manage");
                
                // The new priority is one above the highest current value from GetCurrentPriority.
                // For example, a current maximum of 12 gives 13, so the record sorts after
                // existing ones in GraManList's ascending priority order.
                graph_manage.Add("@code", gii.code);
                graph_manage.Add("@layer_id", gii.layer_id);
                graph_manage.Add("@name", gii.name);
                graph_manage.Add("@deleted", 0);
                graph_manage.Add("@priority", (priorityMax + 1));
                graph_manage.Add("@created_by", myUser.userinfo_guid);
                graph_manage.Add("@created_at", DateTime.Now);

                // The dictionary keys, minus their @ prefix, become the columns of the inserted
                // graph_manage row.
                await backendRepository.AddOneByCustomTable(graph_manage, "graph_manage");

                apiResult.Code = "0000";
                apiResult.Data = "新增成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string log = JsonSerializer.Serialize(gii);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + log);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

    }
}
