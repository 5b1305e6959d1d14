/*
 * Two POST endpoints read dashboard data from the backend database with fixed SQL and wrap it in
 * an ApiResult. A Code of "0000" marks success and "9999" marks failure. On failure the exception
 * message is logged and HTTP 200 is still returned, so callers must check Code rather than the
 * status.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using FrontendWebApi.Models;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;

namespace FrontendWebApi.ApiControllers
{
    public class DashboardController: MyBaseApiController<GraphManageController>
    {
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;

        public DashboardController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        #region 【工單統計表】- 資料庫直取

        [HttpPost]
        public async Task<ActionResult<ApiResult<WorkOrderGraph>>> DashAlert()
        {
            ApiResult<WorkOrderGraph> data = new ApiResult<WorkOrderGraph>();

            try
            {
                // Rows with status 1 or 3 count as done and 0 or 2 as not done; other statuses
                // fall in neither count. nullif turns an empty work_person_id into null so count
                // skips it. NotDispatchCnt is all rows minus dispatched ones: with 5 rows, 2
                // assigned, one '' and two null, DispatchCnt is 2 and NotDispatchCnt is 3.
                string strSql = @"select count(case when status in (1, 3) then 1 end) DoneCnt, count(case when status in (0, 2) then 1 end) NotDoneCnt,
                                    count(nullif(work_person_id, '')) DispatchCnt, count(*) - count(nullif(work_person_id, '')) NotDispatchCnt
                                  from operation_record where deleted = 0";
                data.Data = await backendRepository.GetOneAsync<WorkOrderGraph>(strSql);

                // "0000" is the success code this controller uses.
                data.Code = "0000";
            }
            catch (Exception e)
            {
                // Data is left unset here, and only e.Message is logged, not the stack trace.
                data.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
                return Ok(data);
            }

            return Ok(data);
        }


        #endregion

        //【告警】- [Webapi] 控制中心告警提示框。
        [Route("api/AlarmCard")]
        [HttpPost]
        public async Task<ActionResult<ApiResult<List<VAlarmRecord>>>> AlarmCard()
        {
			ApiResult<List<VAlarmRecord>> apiResult = new ApiResult<List<VAlarmRecord>>();

			try
			{
				// Only rows of the v_alarm view with isOpen = 1 are returned, with every column,
				// so ongoing alarms are listed but closed ones are not.
				string command = @"select * from v_alarm where isOpen = 1";
				List<VAlarmRecord> ret = await backendRepository.GetAllAsync<VAlarmRecord>(command);

				apiResult.Data = ret;
				apiResult.Code = "0000";
			}
			catch (Exception e)
			{
				apiResult.Code = "9999";
				Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
				return Ok(apiResult);
			}

			return Ok(apiResult);
		}
	}
}
