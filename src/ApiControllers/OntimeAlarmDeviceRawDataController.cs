/*
 * Returns the devices currently in an off-normal alarm state that the caller's role may see. The
 * action relies on the base filter for the token check and for myUser. It runs one SQL query
 * through the repository and wraps the rows in an ApiResult whose Code reports the outcome.
 */
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Repository.FrontendRepository.Interface;

namespace FrontendWebApi.ApiControllers
{
    public class OntimeAlarmDeviceRawDataController : MyBaseApiController<OntimeAlarmDeviceRawDataController>
    {
        private readonly IFrontendRepository frontendRepository;

        public OntimeAlarmDeviceRawDataController(IFrontendRepository frontendRepository)
        {
            this.frontendRepository = frontendRepository;
        }


        [HttpPost]
        [Route("api/OntimeAlarmRawData/GetAllRawData")]
        public async Task<ActionResult<ApiResult<List<FrontendWebApi.Models.OntimeAlarmRawData>>>> GetAllRawData(string account)
        {
            // jwt_str is null unless the base filter renewed the token, so the result carries a
            // new token only when one was issued.
            ApiResult<List<FrontendWebApi.Models.OntimeAlarmRawData>> apiResult = new ApiResult<List<OntimeAlarmRawData>>(jwt_str);
            if (!jwtlife)
            {
                // 5000 marks an invalid token and is this action's only path that answers 400.
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Visibility comes from the role of the userinfo row matching the account. That
                // role's role_auth rows are joined to auth_page entries of AuthType 1, and their
                // building and ShowView pairs filter the alarms. An account with no userinfo row
                // compares role_guid against NULL and yields an empty list.
                string main_sql = @"SELECT 
                                        DISTINCT oa.device_number,
                                        oa.building_guid,
                                        oa.main_system_guid,
                                        oa.sub_system_guid,
                                        oa.floor_guid,
                                        oa.sub_system_guid
                                    FROM ontime_alarm_device_rawdata oa
                                    INNER JOIN (
                                        SELECT 
                                            ap.building_guid,
                                            ap.ShowView AS sub_system_guid
                                        FROM
                                        (
                                            SELECT *
                                            FROM role_auth ra
                                            WHERE ra.role_guid = (SELECT ui.role_guid FROM userinfo ui WHERE account = @Account)
                                        ) ra
                                        LEFT JOIN auth_page ap ON ra.AuthCode = ap.AuthCode
                                        WHERE ap.AuthType = 1
                                    ) shower ON oa.building_guid = shower.building_guid AND oa.sub_system_guid = shower.sub_system_guid
                                    WHERE source_state = 'offnormal'";

                var ontimeAlarmRawDatas = await frontendRepository.GetAllAsync<FrontendWebApi.Models.OntimeAlarmRawData>(main_sql, new { Account = myUser.account });           

                apiResult.Data = ontimeAlarmRawDatas;
                apiResult.Code = "0000";
            }
            catch (System.Exception e)
            {
                // Failures still answer 200 with code 9999; only the exception message is logged,
                // tagged with the controller and action names recorded by the base filter.
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

      

    }
}
