/*
 * Serves the front end's device screens. Its HTTP endpoints read buildings, floors, system
 * categories, devices, device nodes, alarms and 3D-viewer data through two injected repositories,
 * and wrap each result in an ApiResult with a string Code. Most actions run the same steps: create
 * the ApiResult, sometimes check jwtlife and required request fields, run parameterised SQL, then
 * set Data and Code "0000". Every action catches any exception, sets Code "9999", logs the message
 * with the controller and action names, and still returns 200. GetDeviceList, MenuAlarm and Alarm
 * chain several queries, and SaveChangeName forwards a rename to another web service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.IO;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using FrontendWebApi.Models;
using System.Net;
using System.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Members used here but not declared in this class, such as jwt_str, jwtlife, myUser, Logger,
    /// controllerName, actionName, baseURL and the system type values, come from
    /// MyBaseApiController. Actions keep no state between calls apart from the read-only fields
    /// below. The Code values used are "0000" for success, "0001" for nothing found or no input,
    /// "0002" for missing parameters, "5000" when jwtlife is false and "9999" for a caught
    /// exception.
    /// </summary>
    public class DeviceManageController : MyBaseApiController<DeviceManageController>
    {
        /// <summary>
        /// Runs most of the queries here: buildings, floors, devices, nodes, operation records,
        /// roles, variables and device items.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        /// <summary>
        /// Used by GetMainSub, GetBuildMenu, MenuAlarm, Alarm, SaveChangeName and GetLigSchList.
        /// The SQL sent through both repositories uses the same functions, such as ifnull and
        /// from_unixtime.
        /// </summary>
        private readonly IFrontendRepository frontendRepository;
        /// <summary>
        /// Relative folder that GetDeviceList writes between baseURL and the device_kind image file
        /// name to build device_image_url. The trailing slash lets the file name be appended
        /// directly, so the result is baseURL, then this folder, then the image name.
        /// </summary>
        private string deviceKindFilePath = "upload/device_icon/";

        /// <summary>
        /// 建構式，將此控制器需要用到的DI(相依性注入)，透過建構式方式傳進來。
        /// </summary>
        /// <param name="backendRepository">注入backendRepository</param>
        /// <param name="frontendRepository">注入frontendRepository</param>
        public DeviceManageController(IBackendRepository backendRepository, IFrontendRepository frontendRepository) //建構式
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        /// <summary>
        /// 前端 右側選單 之 項目類別資料 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ```json
        /// {
        ///     "building_tag": "string(文字)",
        /// }
        /// ```
        /// </remarks>
        /// <param name="fd"></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetMainSub")]
        public async Task<ActionResult<ApiResult<History_MainSubBuildFloor>>> GetMainSub([FromBody]FindDevice fd)
        {
            // The result is built with jwt_str, while the actions without a token check pass null
            // instead.
            ApiResult<History_MainSubBuildFloor> apiResult = new ApiResult<History_MainSubBuildFloor>(jwt_str);
            // An expired or missing session stops here with HTTP 400 and Code "5000", before
            // validation or any query runs.
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            // A missing building tag gives a normal 200 response with Code "0002" and no Data, not
            // a BadRequest.
            if (string.IsNullOrEmpty(fd.building_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "必須選擇東別";
                return apiResult;
            }
            try
            {
                // Returns the main/sub system pairs the account's role may view:
                // auth_page.ShowView points at the sub-system variable row (v2), whose parent is
                // the main-system row (v1). The inner join on device keeps only pairs with at
                // least one non-deleted device. The building_menu join keeps only pairs configured
                // for this building. The left join on device_kind leaves the color, text and point
                // columns null when the building has no kind row. DISTINCT collapses the one row
                // per device, and the order is main priority, then sub priority.
                string sql = @"select distinct v1.system_key main_name, v1.system_value main_system_tag, v2.system_key sub_name, v2.system_value sub_system_tag, v1.system_priority, v2.system_priority,
                                dk.device_normal_color, dk.device_close_color, dk.device_error_color,dk.device_normal_flashing, dk.device_close_flashing, dk.device_error_flashing,
                                dk.device_normal_text, dk.device_close_text, dk.device_error_text,dk.device_normal_point_name, dk.device_close_point_name, dk.device_error_point_name,
                                dk.device_normal_point_value, dk.device_close_point_value, dk.device_error_point_value
                                -- di.full_name as device_item_name, di.points as device_item_points, di.unit as device_item_unit, di.is_show_riserDiagram as device_item_is_show_riserDiagram,
                                -- di.is_controll as device_item_is_controll, di.is_bool as device_item_is_bool, di.is_link as device_item_is_link
                        from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join variable v2 on b.ShowView = v2.id and v2.system_type = @sub_system_type
                        join variable v1 on v1.id = v2.system_parent_id and v1.system_type = @main_system_type
                        join device d on v1.system_value = d.device_system_tag and v2.system_value = d.device_name_tag and d.deleted = 0
                        left join device_kind dk on v1.system_value = dk.device_system_tag and v2.system_value = dk.device_name_tag and dk.device_building_tag = @building_tag
                        -- left join device_item di on v2.system_value = di.device_name_tag and v1.system_value = di.device_system_tag and di.deleted = 0
                        join (
                            select distinct main_system_tag, sub_system_tag from building_menu where building_tag = @building_tag
                        ) as bm on v2.system_value = bm.sub_system_tag and v1.system_value = bm.main_system_tag
                        where c.account = @account
                        order by v1.system_priority, v2.system_priority";
                // The account comes from the logged-in user (myUser), not from the request body.
                // The two system-type values filter v1 and v2 to their variable types.
                List<HistoryDBMainSub> db=await frontendRepository.GetAllAsync<HistoryDBMainSub>(sql,new
                { 
                    myUser.account,
                    sub_system_type,
                    main_system_type,
                    fd.building_tag
                });

                // GroupBy returns groups in the order their keys first appear, so main systems
                // stay sorted by v1.system_priority from the SQL.
                var db1 = db.GroupBy(a => a.main_system_tag).ToList();
                apiResult.Data = new History_MainSubBuildFloor();
                apiResult.Data.history_Main_Systems = new List<History_Main_system>();
                foreach (var main in db1)
                {
                    History_Main_system history_Main_System = new History_Main_system();
                    // Every row in a group has the same main tag, so the first row supplies both
                    // the tag and the display name.
                    history_Main_System.main_system_tag = main.Select(a => a.main_system_tag).FirstOrDefault();
                    history_Main_System.full_name = main.Select(a => a.main_name).FirstOrDefault();
                    history_Main_System.History_Sub_systems = new List<History_Sub_system>();
                    // Collects this main system's rows from the full result in query order, which
                    // keeps the sub systems sorted by their own priority.
                    List<HistoryDBMainSub> history_DBMainSubs = db.Where(x => x.main_system_tag == main.Select(m => m.main_system_tag).FirstOrDefault()).ToList();

                    // Each row becomes one sub-system entry. Its display settings are copied field
                    // by field, and they stay null when the left join found no device_kind row.
                    foreach (var sub in history_DBMainSubs)
                    {
                        History_Sub_system history_Sub_System = new History_Sub_system();

                        history_Sub_System.sub_system_tag = sub.sub_system_tag;
                        history_Sub_System.full_name = sub.sub_name;
                        history_Sub_System.device_normal_color = sub.device_normal_color;
                        history_Sub_System.device_close_color = sub.device_close_color;
                        history_Sub_System.device_error_color = sub.device_error_color;
                        history_Sub_System.device_normal_flashing = sub.device_normal_flashing;
                        history_Sub_System.device_close_flashing = sub.device_close_flashing;
                        history_Sub_System.device_error_flashing = sub.device_error_flashing;
                        history_Sub_System.device_normal_text = sub.device_normal_text;
                        history_Sub_System.device_close_text = sub.device_close_text;
                        history_Sub_System.device_error_text = sub.device_error_text;
                        history_Sub_System.device_normal_point_name = sub.device_normal_point_name;
                        history_Sub_System.device_close_point_name = sub.device_close_point_name;
                        history_Sub_System.device_error_point_name = sub.device_error_point_name;
                        history_Sub_System.device_normal_point_value = sub.device_normal_point_value;
                        history_Sub_System.device_close_point_value = sub.device_close_point_value;
                        history_Sub_System.device_error_point_value = sub.device_error_point_value;
                        history_Main_System.History_Sub_systems.Add(history_Sub_System);
                    }
                    apiResult.Data.history_Main_Systems.Add(history_Main_System);
                }                
                // "0000" is set only after every group is built. An exception part-way through
                // leaves Code "9999", and any partly filled Data is still sent.
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                // Only ex.Message is logged, so the stack trace is not kept.
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 右側選單 之 項目類別資料 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ```json
        /// {
        ///     "building_tag":"string(文字)",
        ///     "main_system_tag":"string(文字)",
        ///     "sub_system_tag":"string(文字)"
        /// }
        /// ```
        /// </remarks>
        /// <param name="fd"></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetBuildMenu")]
        public async Task<ActionResult<ApiResult<BuildBuildingMenu>>> GetBuildMenu([FromBody]FindDevice fd)
        {
            // Same token handling as GetMainSub: HTTP 400 with Code "5000" when jwtlife is false.
            ApiResult<BuildBuildingMenu> apiResult = new ApiResult<BuildBuildingMenu>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            // All three tags are required. If any is null or empty, the response is a 200 with
            // Code "0002".
            if (string.IsNullOrEmpty(fd.building_tag) || string.IsNullOrEmpty(fd.main_system_tag) || string.IsNullOrEmpty(fd.sub_system_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "傳入參數不完整";
                return apiResult;
            }
            try
            {
                // Joins building to add its urn_3D to the matching building_menu row. The row is
                // matched on building, main and sub tag together.
                string sql = @"SELECT b.urn_3D,bm.* FROM building_menu bm
                        JOIN building b on b.building_tag = bm.building_tag
                        WHERE bm.building_tag = @building_tag AND bm.main_system_tag = @main_system_tag AND bm.sub_system_tag = @sub_system_tag";
                // The result is not checked, so Code is "0000" whatever the single-row lookup
                // returned.
                BuildBuildingMenu db = await frontendRepository.GetOneAsync<BuildBuildingMenu>(sql, new
                {
                    fd.sub_system_tag,
                    fd.main_system_tag,
                    fd.building_tag
                });
                apiResult.Data = db;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 右側選單 之 取棟別類別資料 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// null
        /// ```
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]        
        [Route("api/Device/GetBuild")]
        public async Task<ActionResult<ApiResult<List<BuildList>>>> GetBuild()
        {
            // No token is passed and jwtlife is not checked, so this list is returned to any
            // caller.
            ApiResult<List<BuildList>> apiResult = new ApiResult<List<BuildList>>(null);
            try
            {
                // Non-deleted buildings only, ordered by their priority column.
                string sql = @"select building_tag, full_name, urn_3D from building where deleted = 0 order by priority";
                List<BuildList> db = await backendRepository.GetAllAsync<BuildList>(sql);
                apiResult.Code = "0000";
                apiResult.Data = db;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 右側選單 之 取樓層類別資料 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ```json
        /// {
        ///    "building_tag": "NEW-STB-N-B1",
        ///    "sub_system_tag": "NEW-ARC_C",
        /// }
        /// ```
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]      
        [Route("api/Device/GetFloor")]
        public async Task<ActionResult<ApiResult<List<FloorList>>>> GetFloor([FromBody]FindDevice fd)
        {
            // No token check here; only the request fields are validated.
            ApiResult<List<FloorList>> apiResult = new ApiResult<List<FloorList>>(null);
            // Both the building tag and the sub-system tag are required, and each has its own
            // "0002" message, returned with status 200.
            if (string.IsNullOrEmpty(fd.building_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "必須選擇東別";
                return apiResult;
            }
            if (string.IsNullOrEmpty(fd.sub_system_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "必須選擇小類系統";
                return apiResult;
            }
            try
            {
                // A floor is listed only if sub_system_floor enables it for this sub-system and
                // building, and neither row is deleted. The join matches ssf.floor_tag to
                // floor.full_name, which is why full_name is returned as floor_tag. Rows are
                // ordered by the floor's priority.
                string sql = @"select f.full_name as floor_tag, f.floor_guid
                                   from sub_system_floor ssf
                                   join floor f on ssf.floor_tag = f.full_name and ssf.building_tag = f.building_tag and f.deleted = 0
                                   where ssf.deleted = 0 and f.building_tag = @building_tag and sub_system_tag = @sub_system_tag order by f.priority";
                List<FloorList> db = await backendRepository.GetAllAsync<FloorList>(sql, new { 
                    fd.building_tag,
                    fd.sub_system_tag
                });
                
                apiResult.Code = "0000";
                apiResult.Data = db;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 設備選單 之 依系統類別及棟別取樓層及設備資料 OAuth 2.0。
        /// </summary>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// {
        ///    "building_tag": "NEW-STB-N-B1",
        ///    "sub_system_tag": "NEW-ARC_C",
        /// }
        /// ```
        /// </remarks>
        /// <param name="fd">fd</param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        /// <returns></returns>
        [HttpPost]      
        [Route("api/Device/GetDeviceList")]
        public async Task<ActionResult<ApiResult<List<FloorList>>>> GetDeviceList([FromBody]FindDevice fd)
        {
            // Unlike GetFloor, failed validation here returns HTTP 400. A missing sub-system gives
            // Code "0001" and a missing building gives "0002".
            ApiResult<List<FloorList>> apiResult = new ApiResult<List<FloorList>>(null);
            if (string.IsNullOrEmpty(fd.sub_system_tag))
            {
                apiResult.Code = "0001";
                apiResult.Msg = "必須系統類別";
                return BadRequest(apiResult);
            }
            if (string.IsNullOrEmpty(fd.building_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "必須選擇東別";
                return BadRequest(apiResult);
            }
            try
            {
                // floor_tag is optional: when it is null, ifnull turns the condition into
                // ssf.floor_tag = ssf.floor_tag, so every enabled floor of the building is
                // returned. floor_map_name gets ".svg" appended, so "3F" becomes "3F.svg". In
                // MySQL, CONCAT returns null if any argument is null.
                string sql = @"select f.full_name, f.InitMapName as map_name, concat(f.floor_map_name,'.svg') as floor_map_name, f.urn_3D
                                   from sub_system_floor ssf
                                   join floor f on ssf.floor_tag = f.full_name and ssf.building_tag = f.building_tag and f.deleted = 0
                                   where ssf.deleted = 0 and ssf.building_tag = @building_tag and ssf.sub_system_tag = @sub_system_tag and ssf.floor_tag = ifnull(@floor_tag, ssf.floor_tag);";

                List<FloorList> db_flooers = await backendRepository.GetAllAsync<FloorList>(sql, new { 
                    fd.building_tag,
                    fd.floor_tag,
                    fd.sub_system_tag
                });

                // Runs one device query per floor, then one node query per device, one after
                // another. A request with F floors and D devices in total makes 1 + F + D database
                // calls.
                foreach(var f in db_flooers)
                {
                    List<DeviceLists> db_device = new List<DeviceLists>();
                    // baseURL and deviceKindFilePath are written into the SQL text as a literal
                    // prefix, and the device_kind image name is appended in the database. With no
                    // matching device_kind row, device_image is null, so device_image_url is null
                    // too. Devices are matched by name tag (the sub-system), building and floor,
                    // and device_kind is matched on all three device tags.
                    sql = @"select d.device_guid, d.full_name, d.device_coordinate, d.priority, dk.device_image, d.device_number, CONCAT('" + baseURL + "', '" + deviceKindFilePath + @"', dk.device_image) AS device_image_url,d.status,
			                                  dk.device_normal_point_id, dk.device_normal_point_guid, dk.device_normal_point_col, dk.device_normal_point_value, dk.device_normal_flashing, dk.device_normal_point_name,
			                                  dk.device_close_point_id, dk.device_close_point_guid, dk.device_close_point_col, dk.device_close_point_value, dk.device_close_flashing, dk.device_close_point_name,
			                                  dk.device_error_point_id, dk.device_error_point_guid, dk.device_error_point_col, dk.device_error_point_value, dk.device_error_flashing, dk.device_error_point_name,
                                              d.room_dbid, d.device_coordinate_3d, d.forge_dbid
                                   from device d
                                   left join device_kind dk on d.device_building_tag = dk.device_building_tag and d.device_system_tag = dk.device_system_tag
			                                   and d.device_name_tag = dk.device_name_tag
                                   where d.deleted = 0 and d.device_name_tag = @sub_system_tag and d.device_building_tag = @building_tag and d.device_floor_tag = @floor_tag";

                    // The floor's full_name is passed as floor_tag, the same value the floor query
                    // joined on.
                    db_device = await backendRepository.GetAllAsync<DeviceLists>(sql, new { 
                        fd.sub_system_tag,
                        fd.building_tag,
                        floor_tag = f.full_name
                    });

                    foreach (DeviceLists v in db_device)
                    {
                        // Loads the device's non-deleted nodes in ascending priority.
                        string sql_node = @"SELECT
                                            dn.device_node_guid,
                                            dn.device_guid,
                                            dn.full_name AS Device_node_full_name,
                                            dn.device_node_coordinate,
                                            dn.priority
                                        FROM device_node dn
                                        WHERE dn.deleted = 0 AND dn.device_guid = @device_guid
                                        ORDER BY dn.priority ASC";
                        var Device_nodes = await backendRepository.GetAllAsync<DeviceNode>(sql_node, new {
                            device_guid = v.device_guid
                        });
                        // The node list is attached to the device object already held in
                        // db_device, so each floor's device list carries its nodes.
                        v.Device_nodes = Device_nodes;
                    }
                    f.device_list = db_device;
                }

                // Floors are returned in the order the floor query produced them, since that query
                // has no ORDER BY.
                apiResult.Data = db_flooers;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                // This catch sets no Msg, so the caller sees only Code "9999".
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 設備選單 之 取基礎設備資料 OAuth 2.0。
        /// </summary>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// null
        /// ```
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        /// <returns></returns>
        [HttpPost]        
        [Route("api/Device/GetAllDevice")]
        public async Task<ActionResult<ApiResult<List<DeviceBaseList>>>> GetAllDevice()
        {
            ApiResult<List<DeviceBaseList>> apiResult = new ApiResult<List<DeviceBaseList>>(null);
            try
            {
                // Returns every non-deleted device, with no filter and no paging.
                string sql = @"select device_guid,device_number, full_name, device_coordinate,device_coordinate_3d,forge_dbid,priority from device where deleted = 0";
                List<DeviceBaseList> db = await backendRepository.GetAllAsync<DeviceBaseList>(sql);
                // Only a null result counts as "not found" (Code "0001", status 200). An empty
                // list passes as success with Code "0000".
                if (db == null)
                {
                    apiResult.Msg = "查無次設備";
                    apiResult.Code = "0001";
                    return apiResult;
                }
                apiResult.Data = db;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }   

        /// <summary>
        /// 前端 設備選單 之 取基礎設備資料 OAuth 2.0。
        /// </summary>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// device_guid : guid (尋找設備 guid)
        /// device_number : guid (尋找設備 number)
        /// ```
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        /// <returns></returns>
        [HttpPost]        
        [Route("api/Device/GetBaseDevice")]
        public async Task<ActionResult<ApiResult<DeviceBaseInfo>>> GetBaseDevice([FromBody]FindDevice fd)
        {
            ApiResult<DeviceBaseInfo> apiResult = new ApiResult<DeviceBaseInfo>(null);
            try
            {
                // Only null is tested, so an empty string for either field passes this check.
                if (fd.device_guid == null && fd.device_number == null)
                {
                    apiResult.Code = "0002";
                    apiResult.Msg = "必需輸入設備資訊";
                    return Ok(apiResult);
                }
                // The guid takes precedence: when device_guid is given, device_number is ignored.
                // The number is used only when the guid is null. For example, a guid of "G" with a
                // number of "N" matches the device with guid "G" alone.
                string sql = @"select device_number, full_name, device_coordinate,device_coordinate_3d from device where deleted = 0 and
                                    (
                                        (@device_guid is not null and device_guid = @device_guid) 
                                        OR (@device_guid is null and device_number = @device_number)
                                    )
                                    ";
                DeviceBaseInfo db = await backendRepository.GetOneAsync<DeviceBaseInfo>(sql, new { 
                    fd.device_guid,
                    fd.device_number
                });
                // No matching device returns Code "0001" with status 200.
                if (db == null)
                {
                    apiResult.Msg = "查無次設備";
                    apiResult.Code = "0001";
                    return apiResult;
                }
                apiResult.Data = db;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 設備選單 之 取操作歷史設備 OAuth 2.0。
        /// </summary>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// device_guid : guid (尋找設備 guid)
        /// ```
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        /// <returns></returns>
        [HttpGet]        
        [Route("api/Device/GetOpeDevice")]
        public async Task<ActionResult<ApiResult<List<DeviceOpeRecord>>>> GetOpeDevice([FromQuery]string device_guid)
        {
            // The only GET action here; device_guid is read from the query string.
            ApiResult<List<DeviceOpeRecord>> apiResult = new ApiResult<List<DeviceOpeRecord>>(null);
            try
            {
                // Operation records are matched to the device by operation_record.fix_do_code =
                // device.device_number. The left joins keep records with no matching user, and
                // give one row per node of the device. For example, 2 records on a device with 3
                // nodes give 6 rows, and a device with no nodes gives node columns of null.
                string sql = @"select orr.work_type, orr.fix_do, ui.full_name as work_person_name, orr.finish_time, orr.created_at, dn.device_node_guid, dn.full_name as device_node_name
                                from device d
                                join operation_record orr on d.device_number = orr.fix_do_code and orr.deleted = 0
                                left join userinfo ui on orr.work_person_id = ui.userinfo_guid
                                left join device_node dn on d.device_guid = dn.device_guid
                                where d.deleted = 0 and d.device_guid = @device_guid";
                List<DeviceOpeRecord> ope_records = await backendRepository.GetAllAsync<DeviceOpeRecord>(sql, new { device_guid });
                // No rows, including an unknown device_guid, returns Code "0001".
                if (ope_records.Count == 0)
                {
                    apiResult.Msg = "查無次設備";
                    apiResult.Code = "0001";
                    return apiResult;
                }
                apiResult.Data = ope_records;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 最上層樓層線圖 之 Emergency OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <param name="account">帳號</param>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// 無
        /// ```
        /// </remarks>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/MenuAlarm")]
        public async Task<ActionResult<ApiResult<List<OntimeAlarmRawData>>>> MenuAlarm(string account)
        {
            // Same token handling as the other protected actions. The SQL below takes the account
            // from myUser.
            ApiResult<List<OntimeAlarmRawData>> apiResult = new ApiResult<List<OntimeAlarmRawData>>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Reads the point name of each active alarm (sourceState = 1) from its facet value
                // with facetName 9, passing it through the database function unicode_decode.
                string sql = @"
                                SELECT 
                                    unicode_decode(value) device_point
                                FROM alarmorion_orionalarmrecord a 
                                JOIN alarmorion_orionalarmfacetvalue b on a.id = b.alarm
                                WHERE a.sourceState = 1 and b.facetName = 9";
                List<string> alarms = await frontendRepository.GetAllAsync<string>(sql);
                List<string> device_tags = new List<string>();
                // Turns each point name into a device number by dropping its last "_" segment. For
                // example, "AA_BB_CC" splits into three parts and rejoins as "AA_BB". A name
                // without "_" becomes an empty string. Contains skips duplicates, so each device
                // number is listed once.
                foreach (var alarm in alarms)
                {
                    string[] base_device = alarm.Split("_");
                    string device_tag = string.Join("_", base_device.SkipLast(1));
                    if(!device_tags.Contains(device_tag)) device_tags.Add(device_tag);
                }
                // Keeps only alarmed devices whose building and sub-system pair appears on an
                // auth_page with AuthType 1 for the user's role. The role comes from a scalar
                // subquery, which expects one userinfo row per account. Devices must also be
                // non-deleted and have a number in the list built above.
                sql = @"
                                SELECT
                                    d.building_guid,
                                    d.main_system_guid,
                                    d.sub_system_guid,
                                    d.floor_guid,
                                    d.device_number
                                FROM Device d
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
                                    ) shower ON d.building_guid = shower.building_guid AND d.sub_system_guid = shower.sub_system_guid
                                WHERE d.deleted = 0 AND d.device_number IN @DeviceNumbers
                                ";
                // The account again comes from myUser, and DeviceNumbers is the deduplicated tag
                // list.
                List<OntimeAlarmRawData> devices = await frontendRepository.GetAllAsync<OntimeAlarmRawData>(sql, new
                {
                    Account=myUser.account,
                    DeviceNumbers=device_tags
                });
                apiResult.Data = devices;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 取設備 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// null
        /// ```
        /// </remarks>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/Getalarm")]
        public async Task<ActionResult<ApiResult<AlarmObj>>> Alarm()
        {
            ApiResult<AlarmObj> apiResult = new ApiResult<AlarmObj>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Both lists start empty so the response holds lists even when no alarm matches.
                // buildingAlarmDeviceAmount is replaced by the query result further down.
                AlarmObj alarmObj = new AlarmObj
                {
                    alarmorion=new List<AlarmorionString>(),
                    buildingAlarmDeviceAmount=new List<BuildingAlarmDeviceAmount>()
                };
                // Splits each active alarm's message in SQL, the same way MenuAlarm does in C#:
                // the device tag is errmsg cut to its length minus the last segment minus the
                // underscore. For "AA_BB_CC", that is 8 - 2 - 1 = 5 characters, giving "AA_BB".
                // The millisecond timestamp is divided by 1000 and formatted as text. Because of
                // the WHERE on c.device_system_value, only alarms whose device has a
                // device_disaster row with a value are kept.
                string sql = @"
                                select * from 
                                (
                                  SELECT a.* ,from_unixtime(a.timestamp/1000,'%Y-%m-%d %H:%i:%s') alarm_timestamp,  errmsg device_point,  
                                  substring( errmsg, 1, 
                                        LENGTH(errmsg) - 
                                        LENGTH(SUBSTRING_INDEX(errmsg, '_', -1)) -- 最後一段的長度
                                        -1 -- 減掉最後的 _ ex:D3_B_B1F_CO_
                                       ) device_tag
                                  FROM alarmorion_orionalarmrecord a 
                                    JOIN alarmorion_orionalarmfacetvalue b on a.id = b.alarm
                                   WHERE a.sourceState = 1 and b.facetName = 9
                                 ) a 
                                 left join device b on a.device_tag = b.device_number AND b.deleted = 0
                                 left join device_disaster c on b.device_guid = c.device_guid
                                WHERE c.device_system_value IS NOT NULL";
                List<AlarmorionString> alarm = await frontendRepository.GetAllAsync<AlarmorionString>(sql);
                // Keeps the first alarm row for each device number, in the order the query
                // returned them. Later alarms on the same device are dropped.
                foreach (var a in alarm)
                {
                    AlarmorionString v = alarmObj.alarmorion.Find(x => x.device_number == a.device_number);
                    if (v == null) alarmObj.alarmorion.Add(a);
                }

                //buidlingAlarmDeviceAmount
                sql = @"SELECT 
                                            d.building_guid, 
                                            COUNT(*) AS device_amount
                                            FROM device d
                                            WHERE d.deleted = 0
                                            AND d.device_number IN @devices
                                            GROUP BY d.building_guid";
                // Counts non-deleted device rows per building among the deduplicated alarmed
                // device numbers. This per-building total sits beside the alarm list in the
                // response.
                alarmObj.buildingAlarmDeviceAmount = await frontendRepository.GetAllAsync<BuildingAlarmDeviceAmount>(sql, new { devices = alarmObj.alarmorion.Select(x => x.device_number).ToList() });

                apiResult.Data = alarmObj;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 更新名字 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ```json
        /// {
        /// "TagName": "string(設備或設備節點的tag)", 
        /// "ChangeN": "string(變更後的名稱)",
        /// "ChooseTable": "string(設備Device或設備節點Node)"
        /// }
        /// ```
        /// </remarks>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/SaveChangeName")]
        public async Task<ActionResult<ApiResult<string>>> SaveChangeName(ChangeName change)
        {

            // Same token handling as the other protected actions: HTTP 400 with Code "5000" when
            // jwtlife is false.
            ApiResult<string> apiResult = new ApiResult<string>(jwt_str);
           
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            
            try
            {
                // The caller's Authorization header is copied unchanged onto the forwarded
                // request, so the other service sees the same credentials.
                string authHeader = HttpContext.Request.Headers["Authorization"];
                // The target base URL is stored in the variable table as website_config /
                // website_url. It is joined directly to "api/Device/SaveChangeName", so the stored
                // value has to end with "/".
                string sql = @"select system_value from variable where system_type = 'website_config' and system_key = 'website_url' ";
                string ars = await frontendRepository.GetOneAsync<string>(sql);
                string boackURL = ars;
                // HttpWebRequest is used with synchronous GetRequestStream and GetResponse, so the
                // thread blocks while the remote call runs.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(boackURL + "api/Device/SaveChangeName");
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("Authorization", authHeader);
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.PreAuthenticate = true;

                // ParseQueryString(string.Empty) returns a collection whose ToString URL-encodes
                // the pairs. This builds the form body "TagName=...&ChangeN=...&ChooseTable=..."
                // that the content type above declares.
                var postDatas = HttpUtility.ParseQueryString(string.Empty);
                postDatas.Add("TagName", change.TagName);
                postDatas.Add("ChangeN", change.ChangeN);
                // ChooseTable is converted with ToString, so a null value throws here and ends in
                // Code "9999".
                postDatas.Add("ChooseTable", change.ChooseTable.ToString());
                byte[] postData = Encoding.UTF8.GetBytes(postDatas.ToString());

                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(postData, 0, postData.Length);
                }
                // HttpWebRequest.GetResponse throws a WebException for error status codes, which
                // sends 4xx and 5xx replies to the catch. The 200 check below then only rejects
                // other non-error codes.
                using var response = (HttpWebResponse)httpWebRequest.GetResponse();
                using var reader = new StreamReader(response.GetResponseStream());
                var responseString = reader.ReadToEnd();
                var statuscode = (int)response.StatusCode;
                if (statuscode != 200)
                {
                    throw new Exception(responseString);
                }
                

                // The remote reply must be JSON with "code" and "data" keys. If either is missing,
                // the indexer returns null, ToString throws, and the action answers "9999".
                JObject json = JObject.Parse(responseString);

                // The remote service's code and data are passed through as they are, so the caller
                // sees that service's status, not a local one.
                apiResult.Code = json["code"].ToString();
                apiResult.Data = json["data"].ToString();
            }
            catch (Exception ex)
            {
                // Any failure, whether a config lookup, network error, non-200 status or bad JSON,
                // logs the message and returns "9999" without a Msg.
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 檢查用戶有無更新名字權限 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// |   |   |
        /// |-- | --|
        /// | 屬性 | [Authorize]|
        /// | HttpMethod | HttpPost |
        /// | Route | api/GetChangeNameRole |
        /// 　
        /// ## 傳入參數格式
        /// ```none
        /// * `account` : string : 帳號
        /// * `building_guid` : string : 棟別guid
        /// ```
        /// </remarks>
        /// <param name="role"></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        [HttpPost]
        [Route("api/Device/GetHaveChangeNameRole")]
        public async Task<ActionResult<ApiResult<bool>>> GetHaveChangeNameRole(ChangeNameRole role)
        {
            // Same token handling as the other protected actions: HTTP 400 with Code "5000" when
            // jwtlife is false.
            ApiResult<bool> apiResult = new ApiResult<bool>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Finds any auth_page with the fixed SubName value, for the given building,
                // reachable through the logged-in user's role. The account again comes from
                // myUser.
                string sql = @"
                            select * from userinfo u
                            join role_auth a on a.role_guid = u.role_guid
                            join auth_page p on p.AuthCode = a.AuthCode
                            where u.account = @account
                            and p.SubName = N'編輯設備名稱'
                            and p.building_guid = @building_guid";
                string res = await backendRepository.GetOneAsync<string>(sql, new
                {
                    account = myUser.account,
                    building_guid = role.Building_guid
                });
                // Only whether a row came back matters: a null result means no permission (false),
                // anything else means true. Both cases return Code "0000".
                if (res == null)
                {
                    apiResult.Data = false;
                }
                else
                {
                    apiResult.Data = true;
                }
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 display device with three.js OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// {
        ///   "device_system_tag": "ELE_CC",
        ///   "device_building_tag": "STB-S-B1",
        ///   "device_name_tag": "ELE_CC_SG",
        ///   "device_floor_tag": "1F"
        /// }
        /// ```
        /// </remarks>
        /// <param name="p"></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/GetDevForCor")]
        public async Task<ActionResult<List<DevForCor>>> GetDevForCor([FromBody]Device p)
        {
            // The action is declared to return List<DevForCor>, but the body it sends is this
            // ApiResult wrapper.
            ApiResult<List<DevForCor>> apiResult = new ApiResult<List<DevForCor>>(null);
            List<DevForCor> res = new List<DevForCor>();

            try
            {
                // A null body, such as an empty request, gives Code "0001" with status 200.
                if (p != null)
                {
                    // Area, building, system and name tags must all match by equality, so a null
                    // value in any of them matches no rows. The floor is optional through ifnull,
                    // in the same way as in GetDeviceList.
                    string sql = @"select device_guid,device_number,device_floor_tag,device_coordinate_3d,forge_dbid
                                                                                from device where deleted = 0 and device_area_tag = @device_area_tag and device_building_tag = @device_building_tag 
                                                                                and device_system_tag = @device_system_tag and device_name_tag = @device_name_tag 
                                                                                and device_floor_tag = ifnull(@device_floor_tag, device_floor_tag) ";
                    List<DevForCor> device=await backendRepository.GetAllAsync<DevForCor>(sql ,new {
                        p.device_area_tag,
                        p.device_building_tag,
                        p.device_system_tag,
                        p.device_name_tag,
                        p.device_floor_tag
                    });
                    apiResult.Data = device;
                    apiResult.Code = "0000";
                }
                else
                {
                    apiResult.Msg = "無資料數入";
                    apiResult.Code = "0001";
                }
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }


        /// <summary>
        /// 前端 display device node with three.js OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// {
        ///   "device_system_tag": "LT",
        ///   "device_building_tag": "STB-S-B1",
        ///   "device_name_tag": "L1",
        ///   "device_floor_tag": "1F"
        /// }
        /// ```
        /// </remarks>
        /// <param name="p"></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="442">請求失敗。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/GetDevNodeForCor")]
        public async Task<ActionResult<List<DevNodeForCor>>> GetDevNodeForCor([FromBody]Device p)
        {
            ApiResult<List<DevNodeForCor>> apiResult = new ApiResult<List<DevNodeForCor>>(null);
            List<DevNodeForCor> res = new List<DevNodeForCor>();

            try
            {
                // Code is preset to "0001", so any request that misses the check below returns
                // "0001" with no Data.
                apiResult.Code = "0001";
                // Only the literal system tag "LT" with name tag "L1" returns data.
                if (p != null && p.device_system_tag == "LT" && p.device_name_tag == "L1")
                {
                    // Returns every non-deleted device_node row. The building and floor fields of
                    // the request do not filter it.
                    string sql = "select device_guid,priority,device_node_coordinate_3d,forge_dbid from device_node where deleted = 0";
                    List<DevNodeForCor> device=await backendRepository.GetAllAsync<DevNodeForCor>(sql);
                    apiResult.Data = device;
                    apiResult.Code = "0000";
                }

            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 照明照表 之 取棟別類別資料 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// {
        ///     "device_guid":"string(文字)"
        /// }
        /// ```
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetLigSchList")]
        public async Task<ActionResult<ApiResult<BuildBuildingMenu>>> GetLigSchList([FromBody]FindDevice fd)
        {
            // Same token handling as the other protected actions: HTTP 400 with Code "5000" when
            // jwtlife is false.
            ApiResult<BuildBuildingMenu> apiResult = new ApiResult<BuildBuildingMenu>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            // Only device_guid is required. If it is missing, the response is a 200 with Code
            // "0002".
            if (string.IsNullOrEmpty(fd.device_guid))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "傳入參數不完整";
                return apiResult;
            }
            try
            {
                // Finds the building_menu row for the device's building, main system and sub
                // system, the same row GetBuildMenu returns for those three tags, plus the
                // building's urn_3D.
                string sql = @"SELECT b.urn_3D,bm.* FROM building_menu bm
                        JOIN building b on b.building_tag = bm.building_tag
                        JOIN device d ON d.device_building_tag = bm.building_tag AND d.device_system_tag = bm.main_system_tag AND d.device_name_tag = bm.sub_system_tag
                        WHERE d.device_guid = @device_guid";
                BuildBuildingMenu db = await frontendRepository.GetOneAsync<BuildBuildingMenu>(sql, new
                {
                    fd.device_guid
                });
                // As in GetBuildMenu, the lookup result is not checked, so an unknown guid still
                // gives Code "0000".
                apiResult.Data = db;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 forge 用 variable 轉 node id OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// {
        ///    
        /// );
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetForgeNodeIdFromVar")]
        public async Task<ActionResult<List<Variable>>> GetForgeNodeIdFromVar([FromBody]string forgeNodeKey)
        {
            // The request body is a bare JSON string, not an object.
            ApiResult<List<Variable>> apiResult = new ApiResult<List<Variable>>(null);
            List<Variable> res = new List<Variable>();

            try
            {
                // A null key makes ifnull compare system_key with itself, so every variable of the
                // forge node-name type is returned. A given key returns only that entry.
                string sql = @"SELECT id,system_value FROM variable WHERE system_type = @system_type and system_key = ifnull(@system_key,system_key)";
                res=await backendRepository.GetAllAsync<Variable>(
                    sql,
                    new
                    {
                        system_type= forge_node_name_system_type,
                        system_key = forgeNodeKey
                    }
                    );
                apiResult.Data = res;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 向上一層 OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ## 傳入參數格式
        /// ```none
        /// {
        ///    "floor_guid" : "string(文字)"
        /// );
        /// </remarks>
        /// <param></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetNextFloor")]
        public async Task<ActionResult<ApiResult<Floor>>> GetNextFloor([FromBody]Floor f)
        {
            ApiResult<Floor> apiResult = new ApiResult<Floor>(null);
            // floor_guid is required. If it is missing, the response is a 200 with Code "0002".
            if (string.IsNullOrEmpty(f.floor_guid))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "需傳入樓層guid";
                return apiResult;
            }
            try
            {
                //查詢同棟樓下一個有設定的樓層
                string sql = @"	SELECT * FROM floor WHERE 
	                                priority = (SELECT MIN(priority) FROM floor WHERE priority > (SELECT priority FROM floor WHERE floor_guid = @floor_guid) 
		                            AND building_tag = (SELECT building_tag FROM floor WHERE floor_guid = @floor_guid)) 
                                    AND building_tag = (SELECT building_tag FROM floor WHERE floor_guid = @floor_guid)";
                // Finds the floor in the same building with the smallest priority greater than the
                // given floor's. With priorities 1, 2 and 5, a request for the floor at 2 returns
                // the floor at 5. For the highest floor, or an unknown guid, MIN is null and no
                // row matches, but Code is still "0000".
                Floor db=await backendRepository.GetOneAsync<Floor>(sql,new { 
                    f.floor_guid
                });
                apiResult.Code = "0000";
                apiResult.Data = db;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 取歷程類別下拉選單項目資料  OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// ```json
        /// {
        ///    "main_system_tag":"string (大類tag)",
        ///    "sub_system_tag":"string (小類tag)",
        ///    "points":"string (類型)"
        /// }
        /// ```
        /// </remarks>
        /// <param name="fdi"><拿去撈device_item></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetDeviceItem")]
        public async Task<ActionResult<ApiResult<List<DeviceItemViewModel>>>> GetDeviceItem([FromBody]FindDeviceItem fdi)
        {
            ApiResult<List<DeviceItemViewModel>> apiResult = new ApiResult<List<DeviceItemViewModel>>(null);
            // Both the main and sub system tags are required. If either is missing, the response
            // is a 200 with Code "0002".
            if (string.IsNullOrEmpty(fdi.main_system_tag) || string.IsNullOrEmpty(fdi.sub_system_tag))
            {
                apiResult.Code = "0002";
                apiResult.Msg = "需傳入大小類tag";
                return apiResult;
            }
            try
            {
                // points is optional: IFNULL makes a null points value match every item of the
                // main and sub system. deleted is compared with the string '0'.
                string sql = @"	SELECT * FROM device_item
                                    WHERE deleted = '0' AND device_system_tag = @main_system_tag AND device_name_tag = @sub_system_tag AND points = IFNULL(@points,points)";
                List<DeviceItemViewModel> db = await backendRepository.GetAllAsync<DeviceItemViewModel>(sql, new { 
                    fdi.main_system_tag,
                    fdi.sub_system_tag,
                    fdi.points
                });
                apiResult.Code = "0000";
                apiResult.Data = db;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 前端 取invisible類型  OAuth 2.0。
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// 傳特定小類: 有兩個參數小類Tag、是否為負數，預設值負數(是否檢視其他)寫在一起，若為負數則表示type為pipe或device，
        /// 非負數則只要檢視類型即為表格裡隱藏類型之小類type體。 
        /// 
        /// 若是default則使用 是否為負數
        /// ```json
        ///    "search_tag":"string (接小類tag)",        
        ///    "search_tag":"string (default="forge_default")"
        /// ```
        /// </remarks>
        /// <param name="search_tag"><拿去撈device_item></param>
        /// <response code="200">請求成功(確認回傳值Code是否成功)。</response>
        /// <response code="500">伺服器發生錯誤，如需詳細的錯誤訊息，加上query string enableTrace = true。走過的每一層錯誤都會蒐集並包在 http header X-Trace-Message，另外 response body 為 exception message。</response>
        [HttpPost]
        [Route("api/Device/GetForgeInvType")]
        public async Task<ActionResult<ApiResult<List<DeviceItemViewModel>>>> GetForgeInvType([FromBody]string search_tag)
        {
            // The body sent is ApiResult<List<ForgeInvisible>>, so its list items are
            // ForgeInvisible rows.
            ApiResult<List<ForgeInvisible>> apiResult = new ApiResult<List<ForgeInvisible>>(null);

            try
            {
                // The branches pick rows by case. "forge_default" (isDef true) returns only rows
                // whose key is default_value. A sub-system tag returns the rows whose parent
                // variable has that value. A null body gives isDef false and a null tag, so the
                // third branch adds the default_value rows and the fourth adds every row whose
                // parent value is not null.
                string sql = @"SELECT 
                                    v1.system_key AS 'invisible_type',
                                    v1.system_value AS 'invisible_value',
                                    v2.system_value AS 'sub_system_tag' 
                                FROM variable v1
                                LEFT JOIN variable v2 ON v2.id = v1.system_parent_id AND v2.deleted = '0'
                                WHERE
                                    v1.deleted = '0' 
                                    AND v1.system_type = 'forge_3d_invisible_type'
                                    AND (
                                    (@isDef = true AND v1.system_key = 'default_value')
                                    OR (@isDef = false AND v2.system_value = @sub_system_tag)
                                    OR (@isDef = false AND @sub_system_tag IS NULL AND v1.system_key = 'default_value')
                                    OR (@isDef = false AND @sub_system_tag IS NULL AND v2.system_value = v2.system_value)
                                    )";
                // "forge_default" is turned into isDef = true with a null tag. Any other value,
                // including null, is passed through as the sub-system tag with isDef = false.
                List<ForgeInvisible> db = await backendRepository.GetAllAsync<ForgeInvisible>(sql, new { 
                    sub_system_tag = search_tag == "forge_default"?null:search_tag,
                    isDef=search_tag == "forge_default"
                });
                apiResult.Code = "0000";
                apiResult.Data = db;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }
    }
}
