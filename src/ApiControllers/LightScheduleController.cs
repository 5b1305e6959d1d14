/*
 * Serves the lighting schedule endpoints, all over POST: list a floor's lighting devices, create
 * or update a schedule with its devices, list schedules for a set of floors with device counts,
 * fetch one schedule and delete one. A schedule is a row in light_schedule, and its devices are
 * rows in schedule_device that share its light_schedule_guid. SaveSchedule writes both tables,
 * GetLightDevice reads schedule_device to mark the devices a schedule already holds, and
 * ScheduleTable counts those rows. Each action catches every exception and reports the outcome in
 * ApiResult.Code: "0000" on success, or "9999" with a logged message. The HTTP reply is 200 either
 * way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using FrontendWebApi.Models;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Logger, controllerName, actionName and myUser are not declared in this class, so they come
    /// from MyBaseApiController.
    /// </summary>
    public class LightScheduleController : MyBaseApiController<LightScheduleController>
    {
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;

        public LightScheduleController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        // -----------------------------------------------------------------------------------------
        // POST
        // 取得照明設備清單
        // -----------------------------------------------------------------------------------------
        /// <summary>
        /// 取得照明設備清單
        /// </summary>
        /// <param name="post"></param>
        /// <param name="Building_guid">大樓guid</param>
        /// <param name="sub_system_guid">照明系統guid</param>
        /// <param name="Floor_guid">樓層guid</param>
        /// <returns></returns>
        [HttpPost("api/LightSchedule/GetLightDevice")]
        public async Task<ActionResult<ApiResult<List<lightDevice>>>> GetLightDevice(GetDevicePost post)
        {
            var data = new List<lightDevice>();
            var apiResult = new ApiResult<List<lightDevice>>();
            try
            {
                // Returns only devices that are not deleted and have status 0 on the given
                // building, subsystem and floor, in priority order. The three guids are passed as
                // query parameters.
                var sql = $@"
                select * from device where building_guid = @building_guid and sub_system_guid = @sub_system_guid and floor_guid = @floor_guid and deleted = 0 and status = 0 order by priority
                ";
                data = await backendRepository.GetAllAsync<lightDevice>(sql, new
                {
                    building_guid = post.building_guid,
                    sub_system_guid = post.sub_system_guid,
                    floor_guid = post.floor_guid
                });
                // With a schedule guid, each device gets check 1 if schedule_device links it to
                // that schedule and 0 if not. Without one, check keeps the default that
                // lightDevice gives it.
                if(!string.IsNullOrEmpty(post.schedule_guid))
                {
                    var sql2 = $@"
                    select sd.device_guid from schedule_device sd where light_schedule_guid = @schedule_guid
                    ";
                    var data2 = await backendRepository.GetAllAsync<string>(sql2, new
                    {
                        schedule_guid = post.schedule_guid
                    });
                    var same = data2;
                    // Example: the schedule links devices A and C, and the floor has A, B and C.
                    // Then A and C get check 1 and B gets 0.
                    foreach(var i in data)
                    {
                        if(same.Contains(i.device_guid))
                        {
                            i.check = 1;
                        }
                        else
                        {
                            i.check = 0;
                        }
                    }
                }
                apiResult.Code = "0000";
                apiResult.Data = data;
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                // Only the exception message is logged, tagged with the controller and action
                // names, not the stack trace.
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return Ok(apiResult);
        }

        // -----------------------------------------------------------------------------------------
        // POST
        // 建立試行排程
        // -----------------------------------------------------------------------------------------
        /// <summary>
        /// 建立試行排程
        /// </summary>
        /// <param name="saveSchedule">排程資料</param>
        /// <returns></returns>
        [HttpPost("api/LightSchedule/SaveSchedule")]
        public async Task<ActionResult<ApiResult<string>>> SaveSchedule(SaveSchedule saveSchedule)
        {
            var apiResult = new ApiResult<string>();
            try
            {
                // An empty or missing light_schedule_guid means a new schedule. Any other value is
                // taken as the id of an existing schedule to update.
                if(string.IsNullOrEmpty(saveSchedule.light_schedule_guid))
                {
                    var data = new Dictionary<string, object>();
                    // The guid is made once here so that the same value keys the light_schedule
                    // row and every schedule_device row inserted below.
                    var newguid = Guid.NewGuid();
                    data = new Dictionary<string, object>()
                    {
                        {"@light_schedule_guid",newguid},
                        {"@status",saveSchedule.status},
                        {"@full_name",saveSchedule.full_name},
                        {"@week",saveSchedule.week},	
                        {"@cycle",saveSchedule.cycle},
                        {"@floor_guid",saveSchedule.floor_guid},
                        {"@start_time",saveSchedule.start_time},
                        {"@end_time",saveSchedule.end_time},
                        {"@created_by",myUser.userinfo_guid}
                    };
                    // The schedule row is inserted before its device links, which refer to it by
                    // the same guid.
                    await backendRepository.AddOneByCustomTable(data,"light_schedule");
                    var datalist = new List<Dictionary<string, object>>();
                    // devicelist is iterated directly. A null list throws, and the catch turns
                    // that into the generic 9999 reply.
                    foreach(var i in saveSchedule.devicelist)
                    {
                        var data2 = new Dictionary<string, object>();
                        data2 = new Dictionary<string, object>()
                        {
                            {"@light_schedule_guid",newguid},
                            {"@device_guid",i}
                        };
                        datalist.Add(data2);
                    }
                    await backendRepository.AddMutiByCustomTable(datalist,"schedule_device");
                }
                else
                {
                    // A value that is not a guid is rejected before any write. The
                    // ArgumentException lands in the catch, so the caller sees only 9999 and the
                    // format message goes to the log.
                    if (!Guid.TryParse(saveSchedule.light_schedule_guid, out _))
                    {
                        throw new ArgumentException("light_schedule_guid 格式錯誤");
                    }
                    var data = new Dictionary<string, object>();
                    // updated_at is the server's local time written as text. created_by is not in
                    // this set, so an update leaves the creator as it was.
                    data = new Dictionary<string, object>()
                    {
                        {"@status",saveSchedule.status},
                        {"@full_name",saveSchedule.full_name},
                        {"@week",saveSchedule.week},	
                        {"@cycle",saveSchedule.cycle},
                        {"@floor_guid",saveSchedule.floor_guid},
                        {"@start_time",saveSchedule.start_time},
                        {"@end_time",saveSchedule.end_time},
                        {"@updated_by",myUser.userinfo_guid},
                        {"@updated_at",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                    };
                    // The where clause is built from the id string itself, which the check above
                    // has limited to guid format.
                    await backendRepository.UpdateOneByCustomTable(data,"light_schedule"," light_schedule_guid = '" + saveSchedule.light_schedule_guid + "'");
                    // Membership is replaced, not merged: every schedule_device row for this
                    // schedule is purged and the submitted list is inserted again. Any device left
                    // out of the request is unlinked.
                    await backendRepository.PurgeOneByGuidWithCustomDBNameAndTable("schedule_device"," light_schedule_guid = '" + saveSchedule.light_schedule_guid + "'");
                    var datalist = new List<Dictionary<string, object>>();
                    foreach(var i in saveSchedule.devicelist)
                    {
                        var data2 = new Dictionary<string, object>();
                        data2 = new Dictionary<string, object>()
                        {
                            {"@light_schedule_guid",saveSchedule.light_schedule_guid},
                            {"@device_guid",i}
                        };
                        datalist.Add(data2);
                    }
                    await backendRepository.AddMutiByCustomTable(datalist,"schedule_device");
                }


                apiResult.Code = "0000";
                // Data carries a fixed success text. No id is returned, even when a new schedule
                // was created.
                apiResult.Data = "成功";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return Ok(apiResult);
        }

        // -----------------------------------------------------------------------------------------
        // POST
        // 取得排程清單
        // -----------------------------------------------------------------------------------------
        /// <summary>
        /// 取得排程清單
        /// </summary>
        /// <param name="post">樓層guid清單</param>
        /// <returns></returns>
        [HttpPost("api/LightSchedule/ScheduleTable")]
        public async Task<ActionResult<ApiResult<List<ScheduleTable>>>> GetLightDevice(listfloors post)
        {
            // This action overloads the GetLightDevice name with another parameter type. The route
            // attribute is what sets it apart from the device list action.
            var data = new List<ScheduleTable>();
            var apiResult = new ApiResult<List<ScheduleTable>>();
            try
            {
                // The subquery counts schedule_device rows per schedule. The left join keeps
                // schedules that have no devices, and their devicecount comes back null. Deleted
                // schedules are left out, and the floor list is passed as one parameter for the in
                // clause.
                var sql = $@"
                    select  ls.*,sd.devicecount from light_schedule ls
                    left join (select sd.light_schedule_guid, COUNT(*) devicecount from schedule_device sd group by sd.light_schedule_guid) sd on sd.light_schedule_guid = ls.light_schedule_guid
                    where ls.floor_guid in @floors and ls.deleted = 0
                    ";
                data = await backendRepository.GetAllAsync<ScheduleTable>(sql, new
                {
                    floors = post.Floors
                });
                apiResult.Code = "0000";
                apiResult.Data = data;
                

            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return Ok(apiResult);
        }

        // -----------------------------------------------------------------------------------------
        // POST
        // 取得單一排程
        // -----------------------------------------------------------------------------------------
        /// <summary>
        /// 取得單一排程
        /// </summary>
        /// <param name="schedule_guid">排程guid</param>
        /// <returns></returns>
        [HttpPost("api/LightSchedule/GetOneschedule")]
        public async Task<ActionResult<ApiResult<Schedule>>> GetOneschedule(string schedule_guid)
        {
            var apiResult = new ApiResult<Schedule>();
            try
            {
                // Unlike the list query, this query does not filter on deleted, so a deleted
                // schedule can still be fetched by its guid.
                var sql = $@"
                select * from light_schedule where light_schedule_guid = @schedule_guid
                ";
                var data = await backendRepository.GetOneAsync<Schedule>(sql, new
                {
                    schedule_guid = schedule_guid
                });
                // Code is 0000 whether or not a row matched, so the caller must check Data.
                apiResult.Code = "0000";
                apiResult.Data = data;

                
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return Ok(apiResult);
        }


        // -----------------------------------------------------------------------------------------
        // POST
        // 刪除排程
        // -----------------------------------------------------------------------------------------
        /// <summary>
        /// 刪除排程
        /// </summary>
        /// <param name="schedule_guid"></param>
        /// <returns></returns>
        [HttpPost("api/LightSchedule/DeleteSchedule")]
        public async Task<ActionResult<ApiResult<string>>> DeleteSchedule(string schedule_guid)
        {
            var apiResult = new ApiResult<string>();
            try
            {
                // Only the light_schedule row is targeted, by its light_schedule_guid column. This
                // action leaves the schedule's schedule_device rows as they are.
                await backendRepository.DeleteOne(schedule_guid, "light_schedule", "light_schedule_guid");
                apiResult.Code = "0000";
            }
            catch (Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }
            // apiResult is returned directly, not through Ok, and ActionResult<T> wraps it as a
            // 200 reply. Data stays null on success.
            return apiResult;
        }
    }
}
