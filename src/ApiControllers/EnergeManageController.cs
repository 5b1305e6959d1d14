/*
 * Exposes energy-management settings kept as rows of the shared variable table, each group picked
 * by system_type. GetElecBySubSysTag and GetAutDemVal read the non-deleted rows of the
 * 'meter_for_subsystem' and 'automated_demand_response' groups, renaming columns to fit the model
 * classes. EdiAutDemVal rereads the automated-demand keys, then writes the posted values back one
 * row at a time, stamping the current user and time. All three report failure inside the ApiResult
 * body with code 9999 and log the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;

namespace FrontendWebApi.ApiControllers
{
    public class EnergeManageController : MyBaseApiController<EnergeManageController>
    {

        private readonly IBackendRepository backendRepository;

        private readonly IFrontendRepository frontendRepository;

        public EnergeManageController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        [HttpPost("api/Energe/GetElecBySubSysTag")]
        public async Task<ActionResult<ApiResult<List<ElecSubSystem>>>> GetElecBySubSysTag()
        {
            ApiResult<List<ElecSubSystem>> apiResult = new ApiResult<List<ElecSubSystem>>(null);
            try
            {
                // Columns are aliased so system_key lands in MainSubTag, system_value in
                // system_device_tag and system_priority in priority on ElecSubSystem.
                string sqlCommandText = @"SELECT system_key as MainSubTag ,system_value as system_device_tag,system_priority as priority, system_remark FROM variable 
                                    where system_type = 'meter_for_subsystem' and deleted = '0'";
                List<ElecSubSystem> resObj = await backendRepository.GetAllAsync<ElecSubSystem>(sqlCommandText);

                apiResult.Code = "0000";
                apiResult.Data = resObj;

                // The success path returns here; the final return is reached only after the catch
                // block has filled in the error.
                return Ok(apiResult);
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 取得自動需量變數
        /// </summary>
        /// <returns></returns>
        [HttpPost("api/Energe/GetAutDemVal")]
        public async Task<ActionResult<ApiResult<List<Variable>>>> GetAutDemVal()
        {
            ApiResult<List<Variable>> apiResult = new ApiResult<List<Variable>>(null);

            try
            {

                string sqlCommandText = @"SELECT system_value,system_key FROM variable 
                                    where system_type = 'automated_demand_response' and deleted = '0'";
                List<Variable> resObj = await backendRepository.GetAllAsync<Variable>(sqlCommandText);

                apiResult.Code = "0000";
                apiResult.Data = resObj;
                return Ok(apiResult);
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }
            return Ok(apiResult);

        }

        /// <summary>
        /// 編輯自動需量變數
        /// </summary>
        /// <param name="variables"></param>
        /// <returns></returns>
        [HttpPost("api/Energe/EdiAutDemVal")]
        public async Task<ActionResult<ApiResult<List<int?>>>> EdiAutDemVal([FromBody]List<Variable> variables)
        {
            ApiResult<List<int?>> apiResult = new ApiResult<List<int?>>(null);

            try
            {
                string sqlCommandText = @"SELECT system_value,system_key FROM variable 
                                    where system_type = 'automated_demand_response' and deleted = '0'";
                List<Variable> resObj = await backendRepository.GetAllAsync<Variable>(sqlCommandText);
               // Posted keys are checked against these existing keys, so the edit can only change
               // rows already in the group; unknown keys are skipped silently, never inserted.
               IEnumerable<string> autDemKeys = resObj.Select(x => x.System_key);
                
                foreach (Variable v in variables)
                {
                    // Count() on the lazy Select enumerates resObj again for each posted variable;
                    // a count of zero means the key is not in the group.
                    if (autDemKeys.Where(x => x == v.System_key).Count() != 0)
                    {
                        // Keys carry the @ prefix used as SQL parameter names; updated_by comes
                        // from myUser.userinfo_guid and updated_at from local server time.
                        Dictionary<string, object> data =
                        new Dictionary<string, object>
                        {
                            { "@system_key",v.System_key},
                            { "@system_value",v.system_value},
                            {"@updated_by",myUser.userinfo_guid},
                            {"@updated_at",DateTime.Now}
                        };

                        // The where clause repeats the system_type, so a row in another group that
                        // shares the same key is not touched.
                        await backendRepository.UpdateOneByCustomTable(data, "variable", " system_type = 'automated_demand_response' AND system_key = @system_key");
                    }
                }

                apiResult.Code = "0000";
                // Data stays null on success; the client gets only the code and the message.
                apiResult.Data = null;
                apiResult.Msg = "編輯成功";
                return Ok(apiResult);
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                // Unlike the read actions, this one appends the exception text to the message sent
                // to the client.
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。"+ex.Message;
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }
            return Ok(apiResult);

        }


    }
}
