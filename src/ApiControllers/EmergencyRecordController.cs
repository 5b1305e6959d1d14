/*
 * Serves the emergency-record screen with three read-only POST endpoints: a building list for
 * selection, the emergency events for a chosen building and disaster, and the items logged under
 * one event. Each action runs a parameterized SQL query through the backend repository and wraps
 * the rows in ApiResult with code 0000. On any exception it sets code 9999 with a fixed message
 * and logs the error, still answering HTTP 200. The event query joins device, building and
 * disaster variable rows so the table gets display names, and an event guid from its results feeds
 * the item query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using FrontendWebApi.Models;

namespace FrontendWebApi.ApiControllers
{
    public class EmergencyRecordController : MyBaseApiController<EmergencyRecordController>
    {
        private readonly IBackendRepository backendRepository;

        private readonly IFrontendRepository frontendRepository;

        public EmergencyRecordController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }
        /// <summary>
        /// 建築物資訊
        /// </summary>
        /// <returns></returns>
        [HttpPost("api/EmergencyRecord/BuildInfoList")]
        public async Task<ActionResult<ApiResult<List<KeyValue>>>> BuildInfoList()
        {
            ApiResult<List<KeyValue>> apiResult = new ApiResult<List<KeyValue>>(null);
            List<KeyValue> keyValues = new List<KeyValue>();
            try
            {

                // Only buildings with deleted = 0 and status = 0 are listed; the guid is aliased
                // to Value and the full name to Name so each row binds directly to KeyValue.
                string sqlCommandText = @"select building_guid as Value, full_name as Name from building a where a.deleted = 0 and a.status = 0";
                List<KeyValue> resBuildInfo = await backendRepository.GetAllAsync<KeyValue>(sqlCommandText);

                keyValues = resBuildInfo;

                apiResult.Code = "0000";
                apiResult.Data = keyValues;
            }
            catch (Exception ex)
            {
                // Errors are reported inside the body rather than as an HTTP error status, so
                // callers must check Code, not the response status.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }
            return Ok(apiResult);
        }
        /// <summary>
        ///  緊急情況事件表
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost("api/EmergencyRecord/EmergencyRecordTable")]
        public async Task<ActionResult<ApiResult<List<EmergencyRecordEventTable>>>> EmergencyRecordTable(EmergencyRecordEventPost post)
        {

            List<EmergencyRecordEventTable> records = new List<EmergencyRecordEventTable>();
            ApiResult<List<EmergencyRecordEventTable>> apiResult = new ApiResult<List<EmergencyRecordEventTable>>(null);

            try
            {
                var whereStr = "";
                string startTime = null;
                string endTime = null;
                // selectaType 2 means all types: any other value adds an equality filter on
                // ee.type.
                if (post.selectaType != 2)
                {
                    whereStr = "and ee.type = @selectaType ";
                }
                if (post.dateranger != null)
                {
                    // Spaces are stripped and the text is split on "-", so "start - end" gives two
                    // parts; the first gets " 00:00:00" appended and the second " 23:59:59". Input
                    // without a "-" leaves one part, so index [1] throws and the catch returns
                    // code 9999.
                    var splittimeGet = post.dateranger.Replace(" ", "").Split("-");
                    startTime = $"{splittimeGet[0].Replace(" / "," - ")} 00:00:00";
                    endTime = $"{splittimeGet[1].Replace(" / ", " - ")} 23:59:59";
                    // between is inclusive on both ends, so with those appended times the filter
                    // covers the whole start day through the whole end day.
                    whereStr = $"{whereStr}and ee.created_at between @startTime and @endTime";
                }

                // Only whereStr is interpolated, and it holds fixed clauses; every user value goes
                // in as an @ parameter. The left join on disaster keeps events whose code has no
                // matching 'disaster' variable row, leaving disaster_name null.
                string sqlCommandText = $@"
                    select d.device_number device_name,v.system_key disaster_name,ee.*,b.full_name building_name from emergency_event ee 
                    left join (select * from variable v where v.system_type = 'disaster') v on v.system_value = ee.disaster
                    left join device d on d.device_guid = ee.device_guid 
                    left join building b on b.building_guid = ee.building_guid
                    where ee.deleted = 0 and ee.building_guid = @selectaBuild and ee.disaster = @selectaDisaster  {whereStr}
                    ";
                // startTime and endTime stay null when no date range was posted; they are passed
                // anyway, but then no clause refers to them.
                List<EmergencyRecordEventTable> resObj = await backendRepository.GetAllAsync<EmergencyRecordEventTable>(sqlCommandText, new
                {
                    selectaBuild = post.selectaBuild,
                    selectaDisaster = post.selectaDisaster,
                    selectaType = post.selectaType,
                    startTime,
                    endTime
                });
             
                records = resObj;


                apiResult.Code = "0000";
                apiResult.Data = records;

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
        ///  項目表
        /// </summary>
        /// <param name="event_guid"></param>
        /// <returns></returns>
        [HttpPost("api/EmergencyRecord/EmergencyItemTable")]
        public async Task<ActionResult<ApiResult<List<EmergencyRecordItem>>>> EmergencyItemTable(string event_guid)
        {

            List<EmergencyRecordItem> records = new List<EmergencyRecordItem>();
            ApiResult<List<EmergencyRecordItem>> apiResult = new ApiResult<List<EmergencyRecordItem>>(null);

            try
            {
                

                // Newest items come first; an unknown or null event_guid matches no rows, which
                // yields an empty list with code 0000.
                string sqlCommandText = $@"
                    select * from emergency_item where event_guid = @event_guid order by created_at desc
                    ";
                List<EmergencyRecordItem> resObj = await backendRepository.GetAllAsync<EmergencyRecordItem>(sqlCommandText, new { event_guid });

                records = resObj;


                apiResult.Code = "0000";
                apiResult.Data = records;

            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }
            return Ok(apiResult);
        }
    }
}
