/*
 * Serves lookups for the logged-in front-end user: whether the main system view is switched on,
 * the main and sub system tree plus building details for one building, and the PF menu pages the
 * user's role may open. Each action fills an ApiResult with a status code, "0000" on success. Any
 * exception is caught, the response gets code "9999" with a generic message, and the exception
 * message is logged.
 */
using Autodesk.Forge;
using Autodesk.Forge.Model;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Its actions read jwt_str, jwtlife, myUser, Logger, the controller and action names and the
    /// system type values without declaring them, so these come from the base controller.
    /// </summary>
    public class UtilityController : MyBaseApiController<DeviceManageController>
    {
        /// <summary>
        /// The backend repository serves the show_main_system flag and the PF page list; the
        /// frontend repository runs both queries of GetMainSub.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;
        public UtilityController(IBackendRepository backendRepository,
            IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository; ;
            this.frontendRepository = frontendRepository;
        }

        /// <summary>
        ///總控室key
        /// </summary>
        /// <returns></returns>
        public async Task<ActionResult<ApiResult<bool>>> isShowMaiSys()
        {
            // Reads the show_main_system value from the variable table and returns it as a bool,
            // with no token check before the query.
            ApiResult <bool> apiResult = new ApiResult<bool>(jwt_str);
            try
            {
                const string sql = @"select system_value from variable where system_type = 'show_main_system' and deleted = 0";
                string result = await this.backendRepository.GetOneAsync<string>(sql);
                // bool.Parse accepts only true or false, ignoring case and surrounding spaces;
                // null or any other text throws and ends in code 9999 with the message logged.
                bool res= bool.Parse(result);
                apiResult.Data = res;
                apiResult.Code = "0000";


            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                this.Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }

            return Ok(apiResult);
        }

        /// <summary>
        /// 抓取系統第一層
        /// </summary>
        /// <returns></returns>
        /// 
        [Route("api/GetMainSub")]

        [HttpPost]
        public async Task<ActionResult<ApiResult<History_MainSubBuildFloor>>> GetMainSub([FromBody] HistoryFind hf)
        {
            ApiResult<History_MainSubBuildFloor> apiResult = new ApiResult<History_MainSubBuildFloor>(jwt_str);
            // The token check comes first: when jwtlife is false the action returns 400 with code
            // 5000 before the body is read.
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            // A missing building tag is answered with code 0002 through the implicit ActionResult
            // conversion, so the HTTP status is 200, not 400.
            if (string.IsNullOrEmpty(hf.building_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "必須選擇東別";
                return apiResult;
            }
            try
            {

                // Main and sub systems come only from pages of this building granted to the user's
                // role and only where at least one non-deleted device of the building matches both
                // tags, so a sub system with no devices there is never listed.
                const string sql = @"select distinct v1.system_key main_name, v1.system_value main_system_tag, v2.system_key sub_name, v2.system_value sub_system_tag, v1.system_priority, v2.system_priority,
                                       d.device_number, d.full_name as device_full_name, d.device_serial_tag
                        from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join variable v2 on b.ShowView = v2.id and v2.system_type = @sub_system_type
                        join variable v1 on v1.id = v2.system_parent_id and v1.system_type = @main_system_type
                        join device d on v1.system_value = d.device_system_tag and v2.system_value = d.device_name_tag and d.deleted = 0
                        where c.account = @account and b.building_tag = @building_tag and d.device_building_tag = b.building_tag
                        order by v1.system_priority, v2.system_priority";

                // The device columns make DISTINCT return one row per matching device, so the same
                // main and sub pair can repeat; the grouping below folds these repeats.
                List<HistoryDBMainSub> dbsub = await this.frontendRepository.GetAllAsync<HistoryDBMainSub>(sql, new
                {
                    account = myUser.account,
                    hf.building_tag,
                    sub_system_type,  
                    main_system_type,
                });

                // Returns the building's guid, name and priority only when the user's role holds a
                // page in it, so the list is empty without access. DISTINCT keeps one row however
                // many such pages exist.
                const string sql2 = @"select distinct d.building_guid,d.full_name,d.priority from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join building d on d.building_tag = b.building_tag
                        where c.account = @account and d.building_tag = @building_tag
                        order by d.priority 
                        ";
                List<History_Build> history_builds = await this.frontendRepository.GetAllAsync<History_Build>(sql2, new
                {
                    account= myUser.account,
                    hf.building_tag
                });

                // GroupBy keeps groups in order of first appearance, so main systems stay in the
                // SQL priority order. Example: rows (M1,S1,d1), (M1,S1,d2), (M1,S2,d3), (M2,S3,d4)
                // give M1 with subs S1 and S2, then M2 with S3.
                var test = dbsub.GroupBy(a => a.main_system_tag).ToList();
                
                apiResult.Data = new History_MainSubBuildFloor();
                apiResult.Data.history_Main_Systems = new List<History_Main_system>();
                foreach (var main in test)
                {
                    History_Main_system history_Main_System = new History_Main_system();
                    //抓取mian
                    history_Main_System.main_system_tag= main.Select(a=>a.main_system_tag).FirstOrDefault();
                    history_Main_System.full_name = main.Select(a => a.main_name).FirstOrDefault();
                    //抓取sub
                    var subs = dbsub.Where(x => x.main_system_tag == main.Select(m => m.main_system_tag).FirstOrDefault()).GroupBy(x => x.sub_system_tag).ToList();

                    // The sub list is built from all rows carrying this main tag, grouped by sub
                    // tag in first-appearance order. It is set to null instead of an empty list
                    // when there are no groups.
                    history_Main_System.History_Sub_systems = subs.Count > 0 ? new List<History_Sub_system>() : null;

                    foreach (var by in subs)
                    {
                        History_Sub_system history_Sub_System = new History_Sub_system();
                        history_Sub_System.full_name = by.Select(x => x.sub_name).FirstOrDefault();
                        history_Sub_System.sub_system_tag= by.Select(x => x.sub_system_tag).FirstOrDefault();

                        history_Main_System.History_Sub_systems.Add(history_Sub_System);
                    }
                    apiResult.Data.history_Main_Systems.Add(history_Main_System);
                }

                // Building details are attached after the tree. Code 0000 is set only after both
                // queries and the grouping have finished.
                apiResult.Data.history_Builds = history_builds;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                // A failure in either query or in the grouping gives status 200 with code 9999 and
                // a generic message. Only the exception message is logged, under the controller
                // and action names.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                this.Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }

            return Ok(apiResult);
        }
        #region 使用者畫面資訊

        /// <summary>
        /// 取得使用者允許看的畫面或功能表相關
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("api/GetUsrFroList")]
        public async Task<ApiResult<List<AuthPage>>> UsrAuthPageList()
        {
            // Returns the pages whose AuthCode starts with PF that are granted to the current
            // user's role, sorted by AuthCode. The action returns the ApiResult itself, so it
            // makes no token check and picks no status code.
            ApiResult<List<AuthPage>> apiResult = new ApiResult<List<AuthPage>>(null);
            List<AuthPage> authPages = new List<AuthPage>();
            try
            {
                string sql = @"select ap.* from auth_page ap
                                    join role_auth ra on ap.AuthCode = ra.AuthCode
                                    join userinfo ui on ra.role_guid = ui.role_guid
                                    where ap.AuthCode like 'PF%' and ui.userinfo_guid = @userinfo_guid
                                    order by ap.AuthCode";
                authPages = await this.backendRepository.GetAllAsync<AuthPage>(sql, new { userinfo_guid = myUser.userinfo_guid });

                apiResult.Code = "0000";
                apiResult.Data = authPages;
            }
            catch (Exception ex)
            {
                // On failure Data is left unset and Code becomes 9999; the caller still receives
                // the object.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                this.Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }
            return apiResult;
        }
        #endregion
    }


}
