/*
 * Returns the current signal values of every device in one building sub-system, grouped per
 * device. The base filter validates the token first. The action then reads matching
 * ontime_device_rawdata rows through the repository and regroups the flat rows into one entry per
 * device, each with a list of named points.
 */
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Repository.FrontendRepository.Interface;
namespace FrontendWebApi.ApiControllers
{
    public class OntimeDeviceRawDataController : MyBaseApiController<OntimeDeviceRawDataController>
    {
        private readonly IFrontendRepository frontendRepository;

        public OntimeDeviceRawDataController(IFrontendRepository frontendRepository)
        {
            this.frontendRepository = frontendRepository;
        }

        /// <summary>
        /// 獲取同時間的所有設備的訊號
        /// </summary>
        [HttpPost]
        [Route("api/OntimeRawData/GetAllRawData")]
        public async Task<ActionResult<ApiResult<List<OntimeAggregateRawData>>>> GetAllRawData(PostOntimeRawData post)
        {
            ApiResult<List<OntimeAggregateRawData>> apiResult = new ApiResult<List<OntimeAggregateRawData>>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                List<OntimeAggregateRawData> ontimeAggregateRawDatas = new List<OntimeAggregateRawData>();
                string sql = "SELECT * FROM ontime_device_rawdata WHERE building_guid = @building_guid AND main_system_guid = @main_system_guid AND sub_system_guid = @sub_system_guid";
                // post is the parameter object supplying @building_guid, @main_system_guid and
                // @sub_system_guid.
                var ontimeRawDatas = await frontendRepository.GetAllAsync<OntimeRawData>(sql, post);

                // GroupBy keeps devices in the order of their first row and points in row order.
                // For example, rows (A,temp), (B,temp), (A,hum) give A with [temp, hum], then B
                // with [temp]. No rows give an empty list with code 0000.
                var group = ontimeRawDatas.GroupBy(x => x.device_number).ToList();

                foreach (var group_item in group)
                {
                    OntimeAggregateRawData ontimeAggregateRawData = new OntimeAggregateRawData()
                    {
                        device_number = group_item.Key,
                        points = new List<Point>()
                    };

                    foreach (var item in group_item)
                    {
                        // Only name, value and is_bool are copied; the other columns of each row
                        // are dropped.
                        Point point = new Point()
                        {
                            name = item.name,
                            value = item.value,
                            is_bool = item.is_bool
                        };
                        ontimeAggregateRawData.points.Add(point);
                    }

                    ontimeAggregateRawDatas.Add(ontimeAggregateRawData);
                }               

                apiResult.Data = ontimeAggregateRawDatas;
                apiResult.Code = "0000";
            }
            catch (System.Exception e)
            {
                // Failures answer 200 with code 9999 and log only the exception message.
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

      

    }
}
