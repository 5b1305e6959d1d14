/*
 * Serves HTTP POST endpoints that manage user accounts, roles and the role-to-page permission
 * table, plus a sidebar tree builder and a bulk account sync. Nearly every action follows the same
 * shape: it creates an ApiResult, runs SQL through backendRepository (frontendRepository only for
 * the sidebar queries and the sync lookup), and sets Code to "0000" on success. A handled miss
 * sets a 999x code, and an exception sets "9999" and writes a log line. Save actions choose insert
 * or update by whether a row already exists for the posted Id. They insert only when that Id is
 * the literal "0". The caller is identified through myUser, whose userinfo_guid is stamped into
 * created_by and updated_by.
 */
#region Using

using FrontendWebApi.Jwt;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Mvc;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

#endregion Using

namespace FrontendWebApi.ApiControllers
{
#pragma warning disable IDE0060 // 移除未使用的參數
#pragma warning disable 8602
#pragma warning disable IDE1006 // 命名樣式
    /// <summary>
    /// Holds no per-request state of its own; the two repositories injected in the constructor are
    /// the only fields, and everything about the caller is read through myUser, jwt_str and
    /// jwtlife.
    /// </summary>
    public class UserController : MyBaseApiController<UserController>
    {
        /// <summary>
        /// Handles every insert, update and delete in this controller, and most of the reads.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        /// <summary>
        /// Used only by GetMainSub for the sidebar queries and by SyncUser to look up an existing
        /// account by name.
        /// </summary>
        private readonly IFrontendRepository frontendRepository;

        public UserController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        #region Api

        /// <summary>
        /// 測試使用（新增端點API)
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [HttpPost, Route("api/AddUser")]
        public async Task<ApiResult<JwtGet>> AddUser(bool str)
        {
            var cc = User.Claims.Select(p => new { p.Type, p.Value });
            // Gives the caller back their own user object, with jwt_str passed into the result's
            // constructor; the str argument does not affect the output.
            ApiResult<JwtGet> result = new(jwt_str);
            result.Data = myUser;
            return result;
        }

        /// <summary>
        /// 取得帳戶權限清單
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<List<UserManagerList>>> UserManagerList([FromBody] UserManagerList post)
        {
            #region ========== Init ==========

            // Data stays null unless the query completes, so a 9999 response carries no list.
            ApiResult<List<UserManagerList>> apiResult = new(null);
            List<UserManagerList> result = new();

            #endregion ========== Init ==========
            try
            {
                #region ========== SqlWhere 依條件進行搜尋 ==========

                // The LEFT JOIN keeps users whose role is missing or marked deleted; for them
                // Role_full_name and layer come back null instead of the user being dropped.
                string sqlWhere = @"SELECT A.userinfo_guid, A.full_name, B.full_name AS 'Role_full_name', A.email, A.phone, A.created_at,A.Account ,B.layer
                                   FROM userinfo A
                                   LEFT JOIN role B ON A.role_guid=B.role_guid AND B.deleted='0' 
                                   WHERE A.deleted = 0 ";
                // A null body adds no filters and lists every non-deleted user. Each filter is
                // appended only when its field is non-null, so an empty string still adds a
                // clause; with pattern '%%' that clause matches every non-null name but drops rows
                // whose name is null.
                if (post != null)
                {
                    //姓名
                    if (post.Full_name != null) sqlWhere += " and A.full_name like @Full_name";
                    //角色
                    if (post.Role_full_name != null) sqlWhere += " and B.full_name like @Role_full_name";
                }
                // Newest accounts come first.
                sqlWhere += " ORDER BY A.created_at DESC";

                #endregion ========== SqlWhere 依條件進行搜尋 ==========

                #region ========== Talbe ==========

                // Both names are wrapped in % for a substring match, for example Full_name "Chen"
                // becomes '%Chen%'. The null-conditional access turns a null body into "%%" rather
                // than throwing.
                result = await backendRepository.GetAllAsync<UserManagerList>(sqlWhere, new { Full_name = $"%{post?.Full_name}%", Role_full_name = $"%{post?.Role_full_name}%" });

                #endregion ========== Talbe ==========

                apiResult.Code = "0000";
                apiResult.Data = result;
            }
            catch (Exception e)
            {
                // Only e.Message is logged here, so the stack trace of the failure is not
                // recorded.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 角色清單
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<List<RoleManagerList>>> RoleManagerList([FromBody] RoleManagerList post)
        {
            #region ========== Init ==========

            ApiResult<List<RoleManagerList>> apiResult = new(null);
            List<RoleManagerList> result = new();

            #endregion ========== Init ==========
            try
            {

                #region ========== SqlWhere 依條件進行搜尋 ==========

                string wherePlus = "";
                // The body is not null-checked; a null post throws and is answered with 9999.
                // Layer 1 limits the list to layer-1 roles, while any other value, 0 included,
                // lists roles of every layer.
                if (post.Layer == 1)
                {
                    wherePlus += $" and A.layer = 1 "; 
                }

                //姓名
                if (post.Full_name != null) wherePlus += " and A.full_name like @Full_name";

                // Only the fixed fragments built above are interpolated into the query text; the
                // name itself reaches the database only through the @Full_name parameter.
                string sqlWhere = $@"SELECT *
                                   FROM role A
                                   WHERE A.deleted = 0 {wherePlus}
                                   ORDER BY A.created_at DESC";

                #endregion ========== SqlWhere 依條件進行搜尋 ==========

                #region ========== Talbe ==========

                // The name is bound as a %...% substring pattern even when no name clause was
                // added, in which case the query text simply does not use the parameter.
                result = await backendRepository.GetAllAsync<RoleManagerList>(sqlWhere, new { Full_name = $"%{post.Full_name}%" });

                #endregion ========== Talbe ==========

                apiResult.Code = "0000";
                apiResult.Data = result;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 新增或編輯使用者
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> SaveUser([FromBody] SaveUserManager post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new(null);

            UserInfos userinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                // Looks up the target row first; the result decides between the create path (no
                // row) and the update path (row found).
                userinfo = await backendRepository.GetOneAsync<UserInfos>("userinfo", "userinfo_guid = @Guid", new { Guid = post.Id.ToString() });

                #endregion ========== Table ==========

                // A missing row is treated as a create only when Id is exactly "0"; any other
                // unknown Id returns 9998 without writing anything.
                if (userinfo == null)
                {
                    // 假如是新增的狀況
                    if (post.Id != "0")
                    {
                        apiResult.Code = "9998";
                        apiResult.Msg = "查無該使用者。";
                        return apiResult;
                    }

                    #region ========== 新增時須進行帳號重複檢查 ==========

                    // The duplicate-account check runs only on create, because the update path
                    // never changes the account column.
                    bool bolExist = await backendRepository.HasExistsWithGuid(post.Account, "userinfo", "account");
                    if (bolExist)
                    {
                        apiResult.Code = "9986";
                        apiResult.Msg = "該帳號已被註冊，請重新輸入";
                        return apiResult;
                    }

                    #endregion ========== 新增時須進行帳號重複檢查 ==========

                    #region ========== 新增時產生亂數密碼 ==========

                    //取得亂數密碼（不含小寫之L跟大寫之i，以防亂碼辨別時被誤認為是數字1）
                    string random_password = new(Enumerable.Repeat("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789", 8).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

                    // The password above is 8 characters, each drawn independently with
                    // RandomNumberGenerator.GetInt32 from a 55-character alphabet. Besides l and
                    // I, the alphabet also leaves out O, o, i, 0 and 1, giving 55^8 possible
                    // values. Only the result of eDFunction.GetSHA256Encryption is written to
                    // userinfo, and the plain text appears only in the message body built below.
                    EDFunction eDFunction = new();
                    //加密
                    string EwithDPassword = eDFunction.GetSHA256Encryption(random_password);

                    // The key is generated here rather than by the database, so it is known before
                    // the insert.
                    Guid newid = Guid.NewGuid();
                    #endregion ========== 新增時產生亂數密碼 ==========

                    #region ========== CreateCustomTable ==========
                    Dictionary<string, dynamic> ptvg = new();
                    // Each key pairs an @-prefixed column name with the value handed to
                    // AddOneByCustomTable; the new user is stamped with the caller's userinfo_guid
                    // as creator.
                    ptvg = new Dictionary<string, dynamic>()
                    {
                        {"@userinfo_guid", newid},
                        {"@Full_name", post.Name},
                        {"@Email", post.Email},
                        {"@Account", post.Account},
                        {"@Password", EwithDPassword},
                        {"@Role_guid", post.RoleId},
                        {"@Phone", post.Phone},
                        {"@created_by", myUser.userinfo_guid}
                    };
                    // The account is inserted before the notification is built, so a failure in
                    // the steps below still leaves the new account in place even though the
                    // response reports 9999.
                    await backendRepository.AddOneByCustomTable(ptvg, "userinfo");

                    #endregion ========== CreateCustomTable ==========

                    #region 發送e-mail
                    // Reads the site address from the variable table for the link in the message.
                    // If that row is absent, web is null, the next statement throws, and the
                    // caller receives 9999 after the user row has already been written.
                    var web = await backendRepository.GetOneAsync<Variable>("variable", @$"system_type = 'website_config' AND system_key = 'website_url'");
                    var tmpVariable = web;
                    string recipient_name = "新增帳號成功";
                    string message_content = $@"您的新密碼為：{random_password}
                                        <br>立即前往：<a href='{tmpVariable.system_value}' target='_blank'>{tmpVariable.system_value}</a>";


                    // The notification is only recorded as a message row with task_type 0; this
                    // action does not deliver it. recipient_name is taken from post.Name.
                    Dictionary<string, dynamic> ptvg2 = new()
                        {
                            { "@task_type", 0},
                            { "@recipient_name", post.Name},
                            { "@recipient_phone", post.Phone},
                            { "@recipient_email", post.Email},
                            { "@message_content", message_content}
                        };
                    await backendRepository.AddOneByCustomTable(ptvg2, "message");

                    #endregion

                    apiResult.Code = "0000";
                    apiResult.Msg = "儲存成功";
                }
                else
                {


                    Dictionary<string, dynamic> ptvg = new();
                    #region ========== 檢查modify role，避免全改掉 ==========

                    ptvg = new Dictionary<string, dynamic>();
                    // Fetches the layer of the role being assigned; the check below treats layer 0
                    // as the protected role and layer 1 as the downgrade target.
                    var hasmanager = await backendRepository.GetOneAsync<byte>("select layer from role where role_guid = @role_guid", new { role_guid = post.RoleId });
                    // Collects the other users whose role has layer 0, excluding the user being
                    // edited, to see whether a layer-0 holder would remain.
                    var businessManagebler = await backendRepository.GetAllAsync<string>(@"select u.full_name from userinfo u
                    left join role r on u.role_guid = r.role_guid
                    where r.layer = 0 and u.userinfo_guid != @userinfo_guid", new { userinfo_guid = post.Id });
                    // Refuses when no other user holds a layer-0 role and the new role is layer 1.
                    // For example, if only user A has a layer-0 role, saving A with a layer-1 role
                    // finds 0 other names and layer 1, so it returns 9998. The check does not look
                    // at A's current role, so with no layer-0 holders at all, any assignment of a
                    // layer-1 role is refused.
                    if (businessManagebler.Count == 0 && hasmanager == 1)
                    {
                        apiResult.Code = "9998";
                        // Looks up the layer-0 role's name only to build the refusal message.
                        var manager = await backendRepository.GetOneAsync<string>($@"select r.full_name from role r where r.layer = 0");
                        apiResult.Msg = $"{manager}-僅剩一位<br>故無法儲存";
                        return apiResult;
                    }

                    #endregion ========== 檢查modify role，避免全改掉 ==========



                    #region ========== UpdateCustomTable ==========


                    // The update writes only name, email, role and phone plus audit fields;
                    // account and password keep their stored values. updated_at is local server
                    // time formatted as text.
                    ptvg = new Dictionary<string, dynamic>()
                    {
                        {"@Full_name", post.Name},
                        {"@Email", post.Email},
                        {"@Role_guid", post.RoleId},
                        {"@Phone", post.Phone},
                        {"@updated_by", myUser.userinfo_guid},
                        {"@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                    };
                    // Targets the row whose existence was confirmed by the lookup at the top of
                    // this method.
                    await backendRepository.UpdateOneByCustomTable(ptvg, "userinfo", $@"userinfo_guid='{post.Id}'");

                    #endregion ========== UpdateCustomTable ==========
                    apiResult.Code = "0000";
                    apiResult.Msg = "儲存成功";
                }
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                //出錯就將送出的資料格式化後打入Log中，之後比對問題
                string postAsString = JsonSerializer.Serialize(post);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + postAsString);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 查詢要被編輯的帳戶
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<SimpleUser>> GetOneUser([FromBody] SaveUserManager post)
        {
            #region ========== Init ==========

            ApiResult<SimpleUser> apiResult = new(null);

            SimpleUser userinfo = null;

            #endregion ========== Init ==========
            try
            {
                #region ========== Table ==========

                // Id is passed as-is, unlike SaveUser which calls ToString on it; the filter has
                // no deleted condition.
                userinfo = await backendRepository.GetOneAsync<SimpleUser>("userinfo", "userinfo_guid = @Guid", new { Guid = post.Id });

                #endregion ========== Table ==========

                // A missing user returns 9998 with Data left null.
                if (userinfo == null)
                {
                    apiResult.Code = "9998";
                    apiResult.Msg = "查無該使用者。";
                    return apiResult;
                }

                apiResult.Code = "0000";
                apiResult.Data = userinfo;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + "Guid=" + post.Id);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 刪除帳戶
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> DeleteOneUser([FromBody] SaveUserManager post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            SimpleUser userinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                userinfo = await backendRepository.GetOneAsync<SimpleUser>("userinfo", "userinfo_guid = @Guid", new { Guid = post.Id });

                #endregion ========== Table ==========

                if (userinfo == null)
                {
                    apiResult.Code = "9998";
                    apiResult.Msg = "查無該使用者。";
                    return apiResult;
                }

                #region ========== Delete ==========

                // Runs only after the existence check, so an unknown Id returns 9998 and nothing
                // is removed.
                await backendRepository.DeleteOne(post.Id, "userinfo", "userinfo_guid");

                #endregion ========== Delete ==========

                apiResult.Code = "0000";
                apiResult.Msg = "刪除成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + "Guid=" + post.Id);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 新增或編輯角色
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> SaveRole([FromBody] PostRole post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            RoleManagerList roleinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                // Same create-or-update decision as SaveUser: the lookup result and whether Id is
                // "0" choose the branch.
                roleinfo = await backendRepository.GetOneAsync<RoleManagerList>("role", "role_guid = @Guid", new { Guid = post.Id.ToString() });

                #endregion ========== Table ==========

                // A missing role with an Id other than "0" returns 9994, whereas DeleteOneRole
                // answers the same situation with 9998, so callers must check codes per action.
                if (roleinfo == null)
                {
                    // 假如是新增的狀況
                    if (post.Id != "0")
                    {
                        apiResult.Code = "9994";
                        apiResult.Msg = "查無該角色";
                        return apiResult;
                    }

                    #region ========== CreateCustomTable ==========

                    Guid newid = Guid.NewGuid();
                    Dictionary<string, dynamic> ptvg = new();
                    // A new role gets only its key, name and creator; no layer value is set by
                    // this action.
                    ptvg = new Dictionary<string, dynamic>()
                    {
                        {"@role_guid", newid},
                        {"@Full_name", post.Name},
                        {"@created_by", myUser.userinfo_guid}
                    };
                    await backendRepository.AddOneByCustomTable(ptvg, "role");
                    #endregion ========== CreateCustomTable ==========

                    apiResult.Code = "0000";
                    apiResult.Msg = "儲存成功";
                }
                else
                {
                    #region ========== UpdateCustomTable ==========

                    Dictionary<string, dynamic> ptvg = new();
                    // Editing a role changes only its name and the audit fields; the role_guid
                    // never changes, so users and role_auth rows that reference it stay linked.
                    ptvg = new Dictionary<string, dynamic>()
                    {
                        {"@Full_name", post.Name},
                        {"@updated_by", myUser.userinfo_guid},
                        {"@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                    };
                    // The row is addressed by the Id confirmed to exist by the lookup above.
                    await backendRepository.UpdateOneByCustomTable(ptvg, "role", $@"role_guid='{post.Id}'");

                    #endregion ========== UpdateCustomTable ==========

                    /*
                    // 換ID時，要先把所有value的RoleId改掉才能刪除
                    // 但法改ID，因為FK（外鍵）的關係，參考role_guidID的user會失去連結
                    */

                    apiResult.Code = "0000";
                    // The same success text is used for both the insert branch and the update
                    // branch.
                    apiResult.Msg = "儲存成功";
                }
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                //出錯就將送出的資料格式化後打入Log中，之後比對問題
                string postAsString = JsonSerializer.Serialize(post);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + postAsString);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 查詢要被編輯的角色
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<SimpleRole>> GetOneRole([FromBody] PostRole post)
        {
            #region ========== Init ==========

            ApiResult<SimpleRole> apiResult = new(null);

            SimpleRole roleinfo = null;

            #endregion ========== Init ==========
            try
            {
                #region ========== Table ==========

                roleinfo = await backendRepository.GetOneAsync<SimpleRole>("role", "role_guid = @Guid", new { Guid = post.Id });

                #endregion ========== Table ==========

                if (roleinfo == null)
                {
                    apiResult.Code = "9994";
                    apiResult.Msg = "查無該角色";
                    return apiResult;
                }

                apiResult.Code = "0000";
                apiResult.Data = roleinfo;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + "Guid=" + post.Id);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 刪除角色
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> DeleteOneRole([FromBody] PostRole post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            SimpleRole roleinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                // The lookup has no deleted condition, so a role already marked deleted still
                // passes this check.
                roleinfo = await backendRepository.GetOneAsync<SimpleRole>("role", "role_guid = @Guid", new { Guid = post.Id });

                #endregion ========== Table ==========

                if (roleinfo == null)
                {
                    apiResult.Code = "9998";
                    apiResult.Msg = "查無該角色";
                    return apiResult;
                }


                #region ========== 尚有帳號使用該角色時，禁止刪除角色 ==========

                // Only users that are not marked deleted count; a deleted user still referencing
                // the role does not block removal.
                string sql = "deleted = 0 AND role_guid = @Guid";
                List<UserInfos> a = await backendRepository.GetAllAsync<UserInfos>("userinfo", sql, new { Guid = post.Id });
                // Any remaining user, even one, returns 9997 and leaves the role untouched.
                if (a.Count > 0)
                {
                    apiResult.Code = "9997";
                    apiResult.Msg = "帳號管理中尚有帳號正在使用該角色，故無法刪除";
                    return apiResult;
                }
                #endregion ========== 尚有帳號使用該角色時，禁止刪除角色 ==========

                #region ========== Delete ==========

                // role_auth rows for this role are not removed by this call.
                await backendRepository.DeleteOne(post.Id, "role", "role_guid");

                #endregion ========== Delete ==========

                apiResult.Code = "0000";
                apiResult.Msg = "刪除成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + "Guid=" + post.Id);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 取角色權限清單
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<List<RoleAuthList>>> RoleAuthList([FromBody] PostRoleAuthFilter post)
        {
            #region ========== Init ==========

            ApiResult<List<RoleAuthList>> apiResult = new(null);
            List<RoleAuthList> result = new();

            #endregion ========== Init ==========
            try
            {
                #region ========== SqlWhere 依條件進行搜尋 ==========

                // The INNER JOIN drops role_auth rows whose AuthCode has no auth_page entry. The
                // LEFT JOINs leave the role or building name null when those rows are missing or
                // deleted. Rows are ordered by AuthCode.
                string sqlWhere = @"SELECT A.role_guid, A.AuthCode, B.full_name AS 'Role_full_name', C.AuthType, C.MainName, C.SubName, D.full_name AS 'Building_full_name', A.created_at
                                   FROM role_auth A
                                   LEFT JOIN role B ON A.role_guid=B.role_guid AND B.deleted=0
                                   INNER JOIN auth_page C ON A.AuthCode=C.AuthCode
                                   LEFT JOIN building D ON C.building_tag=D.building_tag AND D.deleted=0
                                   WHERE A.role_guid=@role_guid
                                   ORDER BY A.AuthCode ASC";

                #endregion ========== SqlWhere 依條件進行搜尋 ==========

                #region ========== Talbe ==========

                // An unknown or null role id simply yields an empty list with Code "0000".
                result = await backendRepository.GetAllAsync<RoleAuthList>(sqlWhere, new { role_guid = post.SelectedRoleId });

                #endregion ========== Talbe ==========

                apiResult.Code = "0000";
                apiResult.Data = result;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 取得要被設定權限的角色清單
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        public async Task<ApiResult<List<AuthPage>>> GetRoleNotAuthPageList([FromBody] PostRoleAuthFilter post)
        {
            ApiResult<List<AuthPage>> apiResult = new(null);
            List<AuthPage> result = new();

            try
            {
                // With no role selected, the query is skipped and the caller receives "0000" with
                // an empty list.
                if (!string.IsNullOrEmpty(post.SelectedRoleId))
                {
                    #region ========== 東別搜尋 ==========

                    string whereBuildingName = "";
                    // "0" means every building; any other value, null included, adds the building
                    // filter. A null SelectedBuild therefore filters on building_tag = NULL, which
                    // matches no rows.
                    if (post.SelectedBuild != "0")
                    {
                        whereBuildingName = " AND ap.building_tag = @building_tag";
                    }

                    #endregion

                    // Returns pages of the selected AuthType that the role does not yet have. The
                    // same building condition is applied both outside and inside the NOT IN
                    // subquery. For example, with building "B1" and type "1", a type-1 B1 page
                    // already in role_auth is excluded and the rest are listed.
                    string sql = $@" SELECT ap.AuthCode, ap.MainName, ap.SubName FROM auth_page ap
                                    WHERE ap.AuthType=@AuthType 
                                    {whereBuildingName}
                                    AND ap.AuthCode NOT IN ( 
	                                    SELECT ra.AuthCode FROM role_auth ra
	                                    LEFT JOIN auth_page ap ON ra.AuthCode = ap.AuthCode
	                                    WHERE ra.role_guid = @role_guid
	                                    {whereBuildingName}
	                                    AND ap.AuthType=@AuthType
                                     )";
                    // All three parameters are always supplied; building_tag is ignored by the
                    // query text when no building filter was added.
                    result = await backendRepository.GetAllAsync<AuthPage>(sql, new { building_tag = post.SelectedBuild, AuthType = post.SelectedAuthType, role_guid = post.SelectedRoleId });

                }

                apiResult.Code = "0000";
                apiResult.Data = result;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 新增權限
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> SaveRoleAuth([FromBody] PostSaveRoleAuth post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            RoleManagerList roleinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                // The role must exist before any permission rows are added; otherwise 9994 is
                // returned and nothing is written.
                roleinfo = await backendRepository.GetOneAsync<RoleManagerList>("role", "role_guid = @Guid", new { Guid = post.SelectedRoleId.ToString() });

                #endregion ========== Table ==========

                if (roleinfo == null)
                {
                    apiResult.Code = "9994";
                    apiResult.Msg = "查無該角色";
                    return apiResult;
                }

                #region ========== CreateCustomTable ==========

                // A null SaveCheckAuth throws and yields 9999. An empty list succeeds without
                // writing anything.
                if (post.SaveCheckAuth.Count > 0)
                {
                    // Each code is inserted with its own call and no enclosing transaction, so an
                    // exception partway through keeps the rows already inserted while reporting
                    // 9999. No check for an existing identical pair is made here.
                    foreach (string AuthCode in post.SaveCheckAuth)
                    {
                        Dictionary<string, dynamic> ptvg = new();
                        ptvg = new Dictionary<string, dynamic>()
                        {
                            {"@role_guid", post.SelectedRoleId},
                            {"@AuthCode", AuthCode},
                            {"@created_by", myUser.userinfo_guid}
                        };
                        await backendRepository.AddOneByCustomTable(ptvg, "role_auth");
                    }
                }

                #endregion ========== CreateCustomTable ==========

                apiResult.Code = "0000";
                apiResult.Msg = "儲存成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                //出錯就將送出的資料格式化後打入Log中，之後比對問題
                string postAsString = JsonSerializer.Serialize(post);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + postAsString);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 刪除權限
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> DeleteOneRoleAuth([FromBody] PostDeleteRoleAuth post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            RoleManagerList roleinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                // Only the role's existence is checked; the AuthCode is not verified.
                roleinfo = await backendRepository.GetOneAsync<RoleManagerList>("role", "role_guid = @Guid", new { Guid = post.Id });

                #endregion ========== Table ==========

                if (roleinfo == null)
                {
                    apiResult.Code = "9994";
                    apiResult.Msg = "查無該角色";
                    return apiResult;
                }

                #region ========== Delete ==========

                // Removes the exact role/AuthCode pair. A pair that is not present deletes nothing
                // and still reports success.
                await backendRepository.ExecuteSql("DELETE FROM role_auth WHERE role_guid = @role_guid AND AuthCode = @AuthCode", new { role_guid = post.Id, AuthCode = post.AuthCode });

                #endregion ========== Delete ==========

                apiResult.Code = "0000";
                apiResult.Msg = "刪除成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                //出錯就將送出的資料格式化後打入Log中，之後比對問題
                string postAsString = JsonSerializer.Serialize(post);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + postAsString);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 取權限設定下拉選單
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<List<AuthPage>>> AuthPageList()
        {
            #region ========== Init ==========

            ApiResult<List<AuthPage>> apiResult = new(null);
            List<AuthPage> result = new();

            #endregion ========== Init ==========
            try
            {
                #region ========== SqlWhere 依條件進行搜尋 ==========

                // Lists only pages whose AuthCode starts with PF, in code order; the query takes
                // no parameters.
                string sqlWhere = $@"select * from auth_page where AuthCode like 'PF%' order by AuthCode";

                #endregion ========== SqlWhere 依條件進行搜尋 ==========

                #region ========== Talbe ==========

                result = await backendRepository.GetAllAsync<AuthPage>(sqlWhere);

                #endregion ========== Talbe ==========

                apiResult.Code = "0000";
                apiResult.Data = result;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 查詢角色設備子系統
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ActionResult<ApiResult<List<string>>>> GetUsrDevSys([FromBody] User u)
        {
            ApiResult<List<string>> apiResult = new(null);
            List<string> result = new();
            try
            {
                // Returns the AuthCodes granted to the user's role whose page ShowView points at a
                // non-deleted variable row of type device_system_category_layer3.
                var authgroup = "select ap.AuthCode\r\n" +
                                    "from role_auth ra\r\n" +
                                    "join auth_page ap on ra.AuthCode = ap.AuthCode\r\n" +
                                    "join variable v on ap.ShowView = v.id\r\n" +
                                    "join userinfo ui on ra.role_guid = ui.role_guid\r\n" +
                                    "where v.system_type = 'device_system_category_layer3' and v.deleted = 0 and ui.userinfo_guid = @user_guid";
                result = await backendRepository.GetAllAsync<string>(authgroup, new { user_guid = u.userinfo_guid });
                apiResult.Data = result;
                apiResult.Code = "0000";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
                // Both outcomes are wrapped in Ok, so the HTTP status is 200 even for 9999 and
                // only Code tells them apart.
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 刪除權限
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> DelDevSysRoleAuth([FromBody] PostSaveRoleAuth post)
        {
            #region  ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            RoleManagerList roleinfo = null;

            #endregion ========== Init ==========

            try
            {
                #region ========== Table ==========

                // Same role gate as SaveRoleAuth: a missing role returns 9994 before anything is
                // deleted.
                roleinfo = await backendRepository.GetOneAsync<RoleManagerList>("role", "role_guid = @Guid", new { Guid = post.SelectedRoleId.ToString() });

                #endregion ========== Table ==========

                if (roleinfo == null)
                {
                    apiResult.Code = "9994";
                    apiResult.Msg = "查無該角色";
                    return apiResult;
                }

                #region ========== Delete ==========

                // Deletes one pair per call with no transaction, so a failure partway through
                // leaves the earlier deletions in effect. A null list throws and yields 9999.
                if (post.SaveCheckAuth.Count > 0)
                {
                    foreach (string AuthCode in post.SaveCheckAuth)
                    {
                        await backendRepository.ExecuteSql("DELETE FROM role_auth WHERE role_guid = @role_guid and AuthCode = @AuthCode", new { role_guid = post.SelectedRoleId, AuthCode = AuthCode });
                    }
                }

                #endregion ========== Delete ==========

                apiResult.Code = "0000";
                apiResult.Msg = "儲存成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                //出錯就將送出的資料格式化後打入Log中，之後比對問題
                string postAsString = JsonSerializer.Serialize(post);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + postAsString);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        [HttpPost, Route("api/getUser")]
        public ActionResult GetUser()
        {
            // Answers with an anonymous JSON object rather than ApiResult, carrying only the
            // caller's guid.
            return Json(new { code = "0000", userguid = myUser.userinfo_guid });
        }

        [HttpPost, Route("api/getUserFull")]
        public ActionResult GetUserFull()
        {
            // Serializes the whole myUser object as held by the controller, in the same anonymous
            // shape.
            return Json(new { code = "0000", user = myUser });
        }

        /// <summary>
        /// 使用account來取得 roleGuid
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> GetUsrRolId([FromBody] User post)
        {
            #region ========== Init ==========

            ApiResult<string> apiResult = new ApiResult<string>(null);

            User userinfo = null;

            #endregion ========== Init ==========
            try
            {
                #region ========== Table ==========

                // Looks up by the posted userinfo_guid, not by account, and returns 9994 when no
                // row matches.
                userinfo = await backendRepository.GetOneAsync<User>("userinfo", "userinfo_guid = @Guid", new { Guid = post.userinfo_guid });

                #endregion ========== Table ==========

                if (userinfo == null)
                {
                    apiResult.Code = "9994";
                    apiResult.Msg = "查無該使用者";
                    return apiResult;
                }

                apiResult.Code = "0000";
                // A second query reads role_guid for the same userinfo_guid that the existence
                // check just matched.
                apiResult.Data = await backendRepository.GetOneAsync<string>("select role_guid from userinfo where userinfo_guid = @userinfo_guid",
                new { userinfo_guid = post.userinfo_guid });
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                //出錯就將送出的資料格式化後打入Log中，之後比對問題
                string postAsString = JsonSerializer.Serialize(post);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + postAsString);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            return apiResult;
        }

        /// <summary>
        /// 使用前端機大掛取得側邊欄清單
        /// </summary>
        /// <param name="hf"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ActionResult<ApiResult<History_MainSubBuildFloor>>> GetMainSub([FromBody] HistoryFind hf)
        {
            #region ========== Init ==========

            // The result is built with jwt_str before the token checks, so every outcome carries
            // that value.
            ApiResult<History_MainSubBuildFloor> apiResult = new(jwt_str);

            // An expired token returns code 5000 with HTTP 400 before any validation or query
            // runs.
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            // A missing building_tag returns 0002 as a plain value, which is sent with HTTP 200,
            // unlike the 400 above.
            if (String.IsNullOrEmpty(hf.building_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "必須選擇東別";
                return apiResult;
            }

            try
            {
                // Produces one row per device visible to the caller's account in the building. The
                // chain runs from role_auth to auth_page, then ShowView to the sub-system
                // variable, then its parent to the main-system variable, and finally to devices
                // whose system and name tags match both. Rows are ordered by main priority, then
                // sub priority.
                List<HistoryDBMainSub> dbsub = await frontendRepository.GetAllAsync<HistoryDBMainSub>(
                    @"select distinct v1.system_key main_name, v1.system_value main_system_tag, v2.system_key sub_name, v2.system_value sub_system_tag, v1.system_priority, v2.system_priority,
                                       d.device_number, d.full_name as device_full_name, d.device_serial_tag, b.AuthCode
                        from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join variable v2 on b.ShowView = v2.id and v2.system_type = @sub_system_type
                        join variable v1 on v1.id = v2.system_parent_id and v1.system_type = @main_system_type
                        join device d on v1.system_value = d.device_system_tag and v2.system_value = d.device_name_tag and d.deleted = 0
                        where c.account = @account and b.building_tag = @building_tag and d.device_building_tag = b.building_tag
                        order by v1.system_priority, v2.system_priority",
                    new { account = myUser.account, sub_system_type = sub_system_type, main_system_type = main_system_type, building_tag = hf.building_tag }
                    );

                // Lists the requested building only if the caller's role holds at least one page
                // tagged with it; otherwise history_Builds is empty.
                List<History_Build> tmpBuild = await frontendRepository.GetAllAsync<History_Build>(
                    $@"select distinct d.building_guid,d.full_name,d.priority from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join building d on d.building_tag = b.building_tag
                        where c.account = @account and d.building_tag = @building_tag
                        order by d.priority 
                        ",
                        new
                        {
                            account = myUser.account,
                            building_tag = hf.building_tag
                        });

                // GroupBy keeps groups in the order their first row appears, so main systems
                // follow the priority order of the query.
                List<IGrouping<string, HistoryDBMainSub>> groupmain = dbsub.GroupBy(a => a.main_system_tag).ToList();

                apiResult.Data = new();

                apiResult.Data.history_Main_Systems = new();

                foreach (var main in groupmain)
                {
                    History_Main_system tmpmain = new();
                    tmpmain.main_system_tag = main.Select(a => a.main_system_tag).FirstOrDefault();
                    tmpmain.full_name = main.Select(a => a.main_name).FirstOrDefault();
                    // Re-selects this main system's rows from dbsub and groups them by sub-system
                    // tag. For example, rows (HVAC, AHU, dev1), (HVAC, AHU, dev2) and (HVAC, FCU,
                    // dev3) give two groups: AHU and FCU.
                    List<IGrouping<string, HistoryDBMainSub>> tmpsub = (from m in dbsub where m.main_system_tag == main.Select(a => a.main_system_tag).FirstOrDefault() select m).GroupBy(x => x.sub_system_tag).ToList();
                    tmpmain.History_Sub_systems = tmpsub.Count > 0 ? new List<History_Sub_system>() : null;
                    foreach (var sub in tmpsub)
                    {
                        History_Sub_system tmpsubsys = new();
                        tmpsubsys.full_name = sub.Select(x => x.sub_name).FirstOrDefault();
                        tmpsubsys.sub_system_tag = sub.Select(x => x.sub_system_tag).FirstOrDefault();
                        // Name, tag and auth code come from the first row of the sub group;
                        // per-device columns are read only to form the groups and are not copied
                        // into the output.
                        tmpsubsys.auth_code = sub.Select(x => x.AuthCode).FirstOrDefault();
                        tmpmain.History_Sub_systems.Add(tmpsubsys);
                    }
                    apiResult.Data.history_Main_Systems.Add(tmpmain);
                }

                // The building list is attached after the tree, independent of whether any device
                // rows were found.
                apiResult.Data.history_Builds = tmpBuild;

                apiResult.Code = "0000";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
                return Ok(apiResult);
            }

            return Ok(apiResult);

            #endregion ========== Init ==========
        }       

       [HttpPost]
        public async Task<ActionResult<ApiResult<string>>> SyncUser([FromBody] List<SaveUserManager> post)
        {
            #region ========== Init ==========

            // Data carries the success text, and Msg carries the error text on failure.
            ApiResult<string> apiResult = new(null);
         
            #endregion

            try
            {
                // 全部停用與逐筆恢復/新增在同一個交易中，中途失敗時帳號維持原狀
                using var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled);
                // Every active account is marked deleted first; only accounts named in the posted
                // list are revived or created below. With a null or empty list, all accounts stay
                // deleted once the scope completes, including the caller's.
                await backendRepository.ExecuteSql("update userinfo set deleted = 1 where deleted = 0");
                if (post != null && post.Count > 0)
                {
                    foreach (var acc in post)
                    {
                        //這邊需要跟前端做比較。 acc用前端 取acc
                        UserManagerList sameAccName = await frontendRepository.GetOneAsync<UserManagerList>("select * from userinfo where account = @account", new { account = acc.Account });
                        if (sameAccName != null)
                        {
                            // An existing account is revived under its existing guid, keeping its
                            // role and other fields.
                            await backendRepository.ExecuteSql("update userinfo set deleted = 0 where userinfo_guid = @guid", new { guid = sameAccName.Userinfo_guid });
                        }
                        else
                        {
                            Guid newid = Guid.NewGuid();
                            // An unknown account is created with full_name set to the account name
                            // and a fixed default role guid. No password is stored, and created_at
                            // is set from server local time.
                            Dictionary<string, dynamic> ptvg = new()
                            {
                                {"@userinfo_guid", newid},
                                {"@full_name", acc.Account},
                                {"@account", acc.Account},
                                {"@role_guid", "F127F501-A7BB-4C46-AB82-0809C1C8D2C1"},//設定預設角色
                                {"@created_by", myUser.userinfo_guid},
                                {"@created_at", DateTime.Now}
                            };
                            await backendRepository.AddOneByCustomTable(ptvg, "userinfo");
                        }
                    }
                }
                // Complete must run before the using scope ends; any exception thrown before this
                // line leaves the scope uncompleted, and disposal then rolls back the bulk update
                // and every insert.
                scope.Complete();
                apiResult.Code = "0000";             
                apiResult.Data = "同步成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
                // Failures are still sent with HTTP 200; only Code 9999 signals them.
                return Ok(apiResult);
            }

            return Ok(apiResult);
        }
        #endregion Api
    }
#pragma warning restore IDE0060 // 移除未使用的參數
#pragma warning restore 8602
#pragma warning restore IDE1006 // 命名樣式
}
