/*
 * Serves building data to the frontend over POST actions: current weather, the building list, a
 * per-user building menu, sub-system and floor details, tag lookups, device lists with
 * click-through URLs, and floor map names. Every action except BuildInfoList first checks jwtlife
 * and answers 400 with code 5000 when it is false. Each action wraps its data in ApiResult with
 * Code "0000" on success, "9997" when required tags are missing, and "9999" when an exception is
 * caught and logged. Most queries are inline SQL run through backendRepository. GetMenu and
 * GetDevice reshape flat SQL rows into nested lists in memory, relying on the SQL ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Http;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// The actions read jwt_str, jwtlife, myUser, Logger, controllerName and actionName from
    /// MyBaseApiController; nothing in this class assigns them.
    /// </summary>
    public class BuildController : MyBaseApiController<BuildController>
    {
        /// <summary>
        /// Runs nearly every query here, taking full SQL text plus an anonymous object whose
        /// property names match the @ parameters.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        /// <summary>
        /// Used only by GetDefaultBuilding, which passes a table name and a WHERE fragment instead
        /// of a complete statement.
        /// </summary>
        private readonly IFrontendRepository frontendRepository;

        public BuildController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        [HttpPost]
        [Route("api/GetWeateher")]
        public async Task<ActionResult<ApiResult<Weateher>>> GetWeateher()
        {
            // jwt_str goes into the result before the token check, so it is present in the 5000
            // rejection as well as in the success and error replies.
            ApiResult<Weateher> apiResult = new ApiResult<Weateher>(jwt_str);
            // A false jwtlife stops the action before any database work and returns HTTP 400
            // instead of the 200 used for other outcomes.
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // The outer SELECT has no FROM, so it always yields exactly one row; each scalar
                // subquery fills one column or gives NULL when nothing matches. Wx and WxV take
                // the newest row whose time window contains @DateNow, and WxV is mapped to a
                // WeatherKey through weather_description. T and RH take a row whose start_time is
                // still after @DateNow.
                var sql_Building = @"
                            SELECT
                            (
		                        SELECT w.get_value
		                        FROM api_weateher w
		                        WHERE w.weather_type = 'Wx' AND @DateNow BETWEEN w.start_time AND w.end_time ORDER BY created_at DESC LIMIT 1
	                        ) AS WxText,
	                        (
		                        SELECT wd.WeatherKey
		                        FROM api_weateher w
		                        LEFT JOIN weather_description wd ON w.get_value = wd.WeatherValue
		                        WHERE w.weather_type = 'WxV' AND @DateNow BETWEEN w.start_time AND w.end_time ORDER BY created_at DESC LIMIT 1
	                        ) AS Wx,
	                        (
		                        SELECT w.get_value
		                        FROM api_weateher w
		                        WHERE w.weather_type = 'T' AND @DateNow < w.start_time LIMIT 1
	                        ) AS Temp,
	                        (
		                        SELECT w.get_value
		                        FROM api_weateher w
		                        WHERE w.weather_type = 'RH' AND @DateNow < w.start_time LIMIT 1
	                        ) AS RH
                        ";
                // Seconds are forced to 00, so a request at 14:37:52 queries with 14:37:00 and
                // every request within the same minute sends the same parameter.
                string nowDateFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:00");

                // The single row is mapped onto Weateher by column alias: WxText, Wx, Temp and RH.
                var result = await backendRepository.GetOneAsync<Weateher>(sql_Building, new { DateNow = nowDateFormat });
                apiResult.Data = result;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                // Errors still return HTTP 200, so callers must check Code rather than the status.
                // Only ex.Message is logged, prefixed with the controller and action names.
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        public async Task<ApiResult<List<BuildInfo>>> BuildInfoList()
        {
            // No jwt_str is passed in and no jwtlife check precedes the query, so this list is
            // returned whatever the token state.
            ApiResult<List<BuildInfo>> apiResult = new ApiResult<List<BuildInfo>>(null);
            List<BuildInfo> returnlist = new List<BuildInfo>();
            try
            {
                // floorNum is a correlated count of non-deleted floors sharing the building's
                // building_tag. Rows sort by priority ascending, then by newest created_at first,
                // so equal priorities show the most recently added building first.
                var sql_Building = @"SELECT A.priority, A.building_tag, A.full_name, A.ip_address, A.ip_port, (SELECT COUNT(*) FROM floor f WHERE f.deleted = 0 AND f.building_tag = A.building_tag) AS 'floorNum', A.created_at,
                                        A.orgName_3D, A.extName_3D
                                   FROM building A
                                   WHERE A.deleted = 0
                                   ORDER BY A.priority ASC, A.created_at DESC";
                var result = await backendRepository.GetAllAsync<BuildInfo>(sql_Building);
                returnlist = result;
                apiResult.Code = "0000";
                // On success Msg is left as the constructor set it, and returnlist is replaced by
                // the repository's list rather than filled.
                apiResult.Data = returnlist;
            }
            catch (Exception ex)
            {
                // This is the only action that sets a user-facing Msg. It returns ApiResult
                // directly instead of an ActionResult, so the HTTP status is 200 in every case.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }
            return apiResult;
        }

        [HttpPost]
        [Route("api/GetDefaultBuilding")]
        public async Task<ActionResult<ApiResult<Building>>> GetDefaultBuilding(DefaultBuilding defaultBuilding)
        {
            ApiResult<Building> apiResult = new ApiResult<Building>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Address and port are bound as parameters; only non-deleted buildings can match.
                var whereString = "deleted = 0 AND ip_address = @ip_address AND ip_port = @ip_port";
                // Looks up the single building row for the posted address and port. The trailing
                // empty string is passed through to the repository unchanged.
                var result = await frontendRepository.GetOneAsync<Building>("building", whereString, new { ip_address = defaultBuilding.ip_address, ip_port = defaultBuilding.ip_port }, "");
                apiResult.Data = result;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        [Route("api/GetMenu")]
        public async Task<ActionResult<ApiResult<List<Building>>>> GetMenu(string account)
        {
            ApiResult<List<Building>> apiResult = new ApiResult<List<Building>>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // The inner join keeps only menu rows that the account's role may see: the role
                // comes from userinfo, role_auth links it to auth_page entries of AuthType 1, and
                // each entry's building_guid and ShowView must equal the menu row's building_guid
                // and sub_system_guid. The ORDER BY on building, main-system and sub-system
                // priority decides the menu order that the grouping below preserves.
                var sql_Building = @"
                select 
                    me.* ,
                    b.full_name bfull_name,
                    b.ip_address,
                    b.priority bpriority,
                    ma.full_name mafull_name,
                    ma.priority mapriority,
                    ma.code,
                    sub.full_name subfull_name,
                    sub.priority subpriority
                from building_menu me
                left join building b on b.building_guid = me.building_guid 
                left join main_system ma on ma.main_system_guid = me.main_system_guid
                left join sub_system sub on sub.sub_system_guid = me.sub_system_guid 
                inner join (
                    SELECT 
                        ap.building_guid,
                        ap.ShowView
                    FROM
                    (
                        SELECT *
                        FROM role_auth ra
                        WHERE ra.role_guid = (SELECT ui.role_guid from userinfo ui where account = @Account)
                    ) ra
			        left join auth_page ap on ra.AuthCode = ap.AuthCode
			        where ap.AuthType = 1
                ) shower on shower.building_guid = me.building_guid and shower.ShowView = me.sub_system_guid
                order by b.priority, ma.priority,sub.priority, sub.created_at DESC";
                // The role lookup inside the SQL is keyed by myUser.account from the base
                // controller.
                var BuildMenuSqlResult = await backendRepository.GetAllAsync<BuildMenuSql>(sql_Building, new { Account = myUser.account });


                //撈樓層
                var result2 = await backendRepository.GetAllAsync<Floorsql>(@"
                select * from (select * from sub_system_floor ssf where ssf.deleted = 0 and ssf.status = 0) a
                left join floor on floor.floor_guid = a.floor_guid order by floor.priority", null);

                //撈常用清單
                var result3 = await backendRepository.GetAllAsync<KeyValue>(@"select ap.building_guid Name,ap.ShowView Value from auth_page ap
                    left join role_auth ra on ra.AuthCode = ap.AuthCode
                    right join userinfo ui on ui.role_guid = ra.role_guid
                    where SUBSTRING(ap.AuthCode,1,1) = 'C' and ui.account = @Account
                    ", new { Account = myUser.account });

                // GroupBy keeps groups in order of first appearance, so buildings stay in the
                // SQL's b.priority order. Each group holds every permitted menu row of one
                // building.
                var BuildMenuGroupBy = BuildMenuSqlResult.GroupBy(a => a.building_guid).ToList();
                var buildMenuModelResult = new List<Building>();

                foreach (var groupby in BuildMenuGroupBy)
                {
                    // Building-level fields repeat on every row of the group, so the first row's
                    // values stand for the whole group.
                    var groupbyoneItem = new Building()
                    {
                        building_guid = groupby.Select(a => a.building_guid).FirstOrDefault(),
                        full_name = groupby.Select(a => a.bfull_name).FirstOrDefault(),
                        ip_address = groupby.Select(a => a.ip_address).FirstOrDefault(),
                        priority = groupby.Select(a => a.bpriority).FirstOrDefault(),
                        device_building_tag = groupby.Select(a => a.device_building_tag).FirstOrDefault(),
                        main_system = new List<Main_system>(),
                        common = new List<String>()
                    };
                    // common holds the ShowView values of the role's 'C' auth pages for this
                    // building. It is empty when none match, because result3 is filtered by
                    // building_guid.
                    List<String> common_result = result3.Where(a => a.Name == groupbyoneItem.building_guid).Select(a => a.Value).ToList();
                    groupbyoneItem.common = common_result;

                    // A second grouping splits one building's rows by main system. Rows
                    // (B1,M1,S1), (B1,M1,S2) and (B1,M2,S3) give one building holding M1 with S1
                    // and S2, then M2 with S3.
                    var main_system_groupby = groupby.GroupBy(a => a.main_system_guid).ToList();
                    foreach (var main_system in main_system_groupby)
                    {
                        var main_system_item = new Main_system()
                        {
                            code = main_system.Select(a => a.code).FirstOrDefault(),
                            main_system_guid = main_system.Select(a => a.main_system_guid).FirstOrDefault(),
                            full_name = main_system.Select(a => a.mafull_name).FirstOrDefault(),
                            priority = main_system.Select(a => a.mapriority).FirstOrDefault(),
                            Sub_system = new List<Sub_systemGuid>(),
                        };

                        // Rows are grouped once more by sub_system_guid, so duplicate rows for the
                        // same sub system collapse into one entry built from its first row.
                        var sub_system_groupby = main_system.GroupBy(a => a.sub_system_guid).ToList();
                        foreach (var sub_system in sub_system_groupby)
                        {
                            var sub_system_item = new Sub_systemGuid()
                            {
                                sub_system_guid = sub_system.Select(a => a.sub_system_guid).FirstOrDefault(),
                                full_name = sub_system.Select(a => a.subfull_name).FirstOrDefault(),
                                priority = sub_system.Select(a => a.subpriority).FirstOrDefault(),
                                device_system_tag = sub_system.Select(a => a.device_system_tag).FirstOrDefault(),
                                OpenTab = sub_system.Select(a => a.OpenTab).FirstOrDefault(),
                                system_url = sub_system.Select(a => a.system_url).FirstOrDefault()
                            };
                            main_system_item.Sub_system.Add(sub_system_item);
                        }
                        groupbyoneItem.main_system.Add(main_system_item);
                    }
                    buildMenuModelResult.Add(groupbyoneItem);
                }
                // Data is an empty list, not null, when the account's role grants no menu rows.
                apiResult.Data = buildMenuModelResult;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        [Route("api/GetSubSystem")]
        public async Task<ActionResult<ApiResult<Sub_system>>> GetSubSystem(GetSubPost get)
        {
            ApiResult<Sub_system> apiResult = new ApiResult<Sub_system>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            // All three tags are required. A missing one returns code 9997 with HTTP 200 and runs
            // no query.
            if (get.building_tag == null || get.main_system_tag == null || get.sub_system_tag == null)
            {
                apiResult.Code = "9997";
                return Ok(apiResult);
            }
            try
            {
                // One parameter object serves both queries, so the sub-system row and its floors
                // are always looked up with the same three tags.
                var tagParams = new { building_tag = get.building_tag, main_system_tag = get.main_system_tag, sub_system_tag = get.sub_system_tag };

                // Finds the menu row for the exact tag triple and takes the sub system's name and
                // priority from sub_system. If no row matches, reading its fields below throws,
                // and the catch returns code 9999.
                var sub_system = await backendRepository.GetOneAsync<BuildMenuSql>(@"select ss.full_name subfull_name,ss.priority subpriority,me.* from building_menu me
                left join sub_system ss on ss.sub_system_tag = me.sub_system_tag
                where me.building_tag = @building_tag and me.main_system_tag = @main_system_tag and me.sub_system_tag = @sub_system_tag order by ss.priority", tagParams);


                List<Floor> Floors = new List<Floor>();
                // Only floors linked through sub_system_floor rows that are not deleted and have
                // status 0 are returned, ordered by floor.priority.
                var result = await backendRepository.GetAllAsync<Floorsql>(@"
                select * from (select * from sub_system_floor ssf where ssf.deleted = 0 and ssf.status = 0 and ssf.building_tag = @building_tag and ssf.main_system_tag = @main_system_tag and ssf.sub_system_tag = @sub_system_tag) a
                left join floor on floor.floor_guid = a.floor_guid order by floor.priority", tagParams);

                // Floors starts empty here and is replaced by the filled list after the loop.
                var Sub_System = new Sub_system()
                {
                    sub_system_guid = sub_system.sub_system_guid,
                    system_url = sub_system.system_url,
                    drawing = sub_system.drawing,
                    Floors = new List<Floor>(),
                    full_name = sub_system.subfull_name,
                    icon_click = sub_system.icon_click,
                    icon_click_url = sub_system.icon_click_url,
                    planimetric_click = sub_system.planimetric_click,
                    planimetric_floor_guid = sub_system.planimetric_floor_guid,
                    riser_diagram_url = sub_system.riser_diagram_url,
                    priority = sub_system.subpriority
                };
                // Each joined floor row becomes a Floor with devices left null, so this action
                // returns floor headers without their devices.
                foreach (var i in result)
                {
                    var floor_Sub_System = new Floor()
                    {
                        devices = null,
                        floor_guid = i.floor_guid,
                        full_name = i.full_name,
                        InitMapName = i.InitMapName,
                        priority = i.priority
                    };
                    Floors.Add(floor_Sub_System);
                }
                Sub_System.Floors = Floors;
                apiResult.Data = Sub_System;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        [Route("api/GetFloor")]
        public async Task<ActionResult<ApiResult<Floor>>> GetFloor(string guid)
        {
            ApiResult<Floor> apiResult = new ApiResult<Floor>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Only a non-deleted floor with the given guid can match.
                var whereString = "deleted = 0 AND floor_guid = @Guid";
                var result = await backendRepository.GetOneAsync<Floor>("floor", whereString, new { Guid = guid }, "");
                apiResult.Data = result;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        [Route("api/GetBuildingAndSystemTagName")]
        public async Task<ActionResult<ApiResult<BuildingSystemTagName>>> GetBuildingAndSystemTagName(PostTagName post)
        {
            ApiResult<BuildingSystemTagName> apiResult = new ApiResult<BuildingSystemTagName>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // The three guids select one building_menu row and return only its device-side
                // building and system tags.
                var whereString = @"
                    SELECT
                        device_building_tag,
                        device_system_tag
                    FROM building_menu
                    WHERE building_guid = @building_guid
                    AND main_system_guid = @main_system_guid
                    AND sub_system_guid = @sub_system_guid
                ";

                // The posted object itself is the parameter source, so its property names must
                // match @building_guid, @main_system_guid and @sub_system_guid.
                var result = await backendRepository.GetOneAsync<BuildingSystemTagName>(whereString,post);
                apiResult.Data = result;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        [Route("api/GetDevice")]
        public async Task<ActionResult<ApiResult<List<DeviceList>>>> GetDevice(GetSubPost post)
        {
            // The result is created with null rather than jwt_str.
            ApiResult<List<DeviceList>> apiResult = new ApiResult<List<DeviceList>>(null);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            // building_tag is the one required filter; every other filter on the post is optional.
            if (post.building_tag == null)
            {
                apiResult.Code = "9997";
                return Ok(apiResult);
            }

            try
            {
                // Each fragment starts empty, so a filter left blank on the post adds no text to
                // the WHERE clause.
                var sys = "";
                var sub = "";
                var join = "";
                var joinString = "";
                var joinTable = "";
                var category3 = "";

                if (!string.IsNullOrEmpty(post.main_system_tag))
                {
                    sys = " and d.device_system_tag = @main_system_tag";
                }
                if (!string.IsNullOrEmpty(post.sub_system_tag))
                {
                    sub = " and d.device_name_tag = @sub_system_tag";
                }
                if (!string.IsNullOrEmpty(post.device_system_category_layer3))
                {
                    category3 = " and d.device_system_category_layer3 = @device_system_category_layer3";
                }
                // The device_disaster join is added only when a value is posted. This keeps the dd
                // alias defined whenever a dd condition is used, in either branch below.
                if (!string.IsNullOrEmpty(post.device_system_value))
                {
                    joinTable = " left join device_disaster dd on dd.device_guid = d.device_guid";
                    joinString = " and dd.device_system_value = @device_system_value";
                }

                String sql;

                // With show_cctv set to "1", the posted filters are ANDed together and then ORed
                // with category layer3 'C'. Devices of that category are therefore returned for
                // the building even when they fail the other filters.
                if (!string.IsNullOrEmpty(post.show_cctv) && post.show_cctv == "1")
                {
                    var whereConditions = new List<string>();

                    if (!string.IsNullOrEmpty(post.main_system_tag))
                    {
                        whereConditions.Add("d.device_system_tag = @main_system_tag");
                    }


                    if (!string.IsNullOrEmpty(post.sub_system_tag))
                    {
                        whereConditions.Add("d.device_name_tag = @sub_system_tag");
                    }

                    if (!string.IsNullOrEmpty(post.device_system_category_layer3))
                    {
                        whereConditions.Add("d.device_system_category_layer3 = @device_system_category_layer3");
                    }

                    if (!string.IsNullOrEmpty(post.device_system_value))
                    {
                        whereConditions.Add("dd.device_system_value = @device_system_value");
                    }

                    // 如果 post 資料都為空，跳過這段程式碼
                    if (whereConditions.Count > 0)
                    {
                        // With main and sub tags posted, this yields " AND ((d.device_system_tag =
                        // @main_system_tag AND d.device_name_tag = @sub_system_tag) OR
                        // d.device_system_category_layer3 = 'C')". The parentheses keep the OR
                        // from escaping the building_tag condition.
                        joinString = @" AND (
                                        (
                                            " + string.Join(" AND ", whereConditions) + @"
                                        ) OR
                                        
                                            d.device_system_category_layer3 = 'C'
                                    )";
                    }
                    else
                    {
                        // With no filters posted, only the building's 'C'-category devices are
                        // returned.
                        joinString = @" AND d.device_system_category_layer3 = 'C'";
                    }
                }
                else
                {
                    // Outside CCTV mode every present fragment is simply ANDed on. Empty fragments
                    // leave only extra spaces, which SQL ignores.
                    joinString = sys + " " + sub + " " + joinString + " " + category3;
                }

                // device_master_number falls back to the building tag joined to the name tag when
                // no device_master row exists, so building B1 and name tag AC give "B1_AC". The
                // device_item join keeps items flagged for the riser diagram, and a device
                // produces one row per such item.
                String sql_device = @"select 
                                    d.*,
                                    dk.device_image,
                                    dk.device_normal_text,
                                    dk.device_normal_point_name,
                                    dk.device_normal_point_col,
                                    dk.device_normal_point_value,
                                    dk.device_normal_color,
                                    dk.device_normal_flashing,
                                    dk.device_close_text,
                                    dk.device_close_point_name,
                                    dk.device_close_point_col,
                                    dk.device_close_point_value,
                                    dk.device_close_color,
                                    dk.device_close_flashing,
                                    dk.device_error_text,
                                    dk.device_error_point_name,
                                    dk.device_error_point_col,
                                    dk.device_error_point_value,
                                    dk.device_error_color,
                                    dk.device_error_flashing,
                                    dk.device_error_independent,
                                    CASE WHEN dm.device_master_number IS NOT NULL THEN dm.device_master_number
                                        ELSE CONCAT(d.device_building_tag, '_', d.device_name_tag) 
                                    END AS device_master_number,
                                    dm.device_master_full_name,
                                    dm.device_master_icon,
                                    bm.icon_click,
                                    bm.icon_click_url,
                                    bm.icon_click_url_width,
                                    bm.icon_click_url_height,
                                    di.full_name as point_name,
                                    di.points,
                                    di.is_bool as points_is_bool
                                    from device d 
                                    left join device_kind dk on d.device_building_tag = dk.device_building_tag 
                                                            and d.device_system_tag = dk.device_system_tag
                                                            -- and d.device_floor_tag = dk.device_floor_tag
                                                            and d.device_name_tag = dk.device_name_tag
                                    left join device_master dm ON d.device_building_tag = dm.device_building_tag 
                                                              AND d.device_name_tag = dm.device_name_tag
                                    left join device_item di ON d.device_name_tag = di.device_name_tag 
                                                              AND di.deleted = 0 
                                                              AND di.is_show_riserDiagram = 1
                                    " + joinTable + @"
                                    LEFT JOIN building_menu bm ON d.device_building_tag = bm.building_tag AND d.device_system_tag = bm.main_system_tag AND d.device_name_tag = bm.sub_system_tag
                                    where d.deleted = 0 and d.device_building_tag = @building_tag " + joinString + @"
                                    order by d.priority ASC, d.device_number ASC";

                // All five values are always sent, while the SQL text refers only to those whose
                // fragments were added.
                var devicelist = await backendRepository.GetAllAsync<DeviceFloor>(sql_device, new
                {
                    building_tag = post.building_tag,
                    main_system_tag = post.main_system_tag,
                    sub_system_tag = post.sub_system_tag,
                    device_system_category_layer3 = post.device_system_category_layer3,
                    device_system_value = post.device_system_value
                });

                // Nodes are read for one device at a time, in node priority order.
                String sql_node = @"SELECT
                                        dn.device_node_guid,
                                        dn.device_guid,
                                        dn.full_name AS Device_node_full_name,
                                        dn.device_node_coordinate,
                                        dn.priority
                                    FROM device_node dn 
                                    WHERE dn.deleted = 0 AND dn.device_guid = @device_guid
                                    ORDER BY dn.priority ASC";

                // One node query runs per returned device, so the number of database calls grows
                // with the device count. Because device_node is the same object as item, setting
                // it changes the entry in devicelist.
                foreach (DeviceFloor item in devicelist)
                {
                    DeviceFloor device_node = item;
                    var nodelist = await backendRepository.GetAllAsync<DeviceNode>(sql_node, new { device_guid = item.device_guid });
                    device_node.Device_nodes = nodelist;
                }

                #region 設備曲線
                // Items are chosen by the posted sub_system_tag only. When that tag is null, the
                // SQL comparison with NULL matches no rows.
                var seltag = "SELECT di.* FROM device_item di WHERE di.deleted = 0 AND is_show = 1 AND device_name_tag = @sub_system_tag";
                var deviceitem = await backendRepository.GetAllAsync<DeviceItem>(seltag, new { sub_system_tag = post.sub_system_tag });
                // Every device receives the same list instance, so changing one device's
                // deviceItems changes them all.
                foreach (DeviceFloor item in devicelist)
                {
                    item.deviceItems = deviceitem;
                }
                #endregion

                // Devices are grouped by floor in the SQL order, so each floor's devices keep
                // their priority and device_number sorting.
                var devicelistGroupBy = devicelist.GroupBy(a => a.floor_guid).ToList();

                apiResult.Data = new List<DeviceList>();

                foreach (var group in devicelistGroupBy)
                {

                    var returnitem = new DeviceList() { floor_guid = group.Key, device = new List<Device>() };
                    foreach (var i in group)
                    {
                        var deviceURL = String.Empty;
                        // Bit 0 of icon_click turns the link on. icon_click 3 gives 3 & 1 = 1 and
                        // builds a URL; 2 gives 0 and leaves DeviceURL empty. An empty template is
                        // also skipped.
                        if ((i.icon_click & (1 << 0)) > 0 && !String.IsNullOrEmpty(i.icon_click_url))
                        {
                            deviceURL = i.icon_click_url;

                            // Each placeholder is replaced with the matching device field, and
                            // [tag_name] is filled from device_number. The template
                            // "/v?b=[device_building_tag]&n=[tag_name]" with B1 and D01 becomes
                            // "/v?b=B1&n=D01".
                            if (i.icon_click_url.Contains("[device_building_tag]")) { deviceURL = deviceURL.Replace("[device_building_tag]", i.device_building_tag); }
                            if (i.icon_click_url.Contains("[device_system_tag]")) { deviceURL = deviceURL.Replace("[device_system_tag]", i.device_system_tag); }
                            if (i.icon_click_url.Contains("[device_floor_tag]")) { deviceURL = deviceURL.Replace("[device_floor_tag]", i.device_floor_tag); }
                            if (i.icon_click_url.Contains("[device_name_tag]")) { deviceURL = deviceURL.Replace("[device_name_tag]", i.device_name_tag); }
                            if (i.icon_click_url.Contains("[device_serial_tag]")) { deviceURL = deviceURL.Replace("[device_serial_tag]", i.device_serial_tag); }
                            if (i.icon_click_url.Contains("[tag_name]")) { deviceURL = deviceURL.Replace("[tag_name]", i.device_number); }

                            // The raw template is cleared so only the resolved DeviceURL reaches
                            // the response. Devices whose bit 0 is clear keep their
                            // icon_click_url.
                            i.icon_click_url = null;
                            i.DeviceURL = deviceURL;
                        }
                        // Each row is cast to Device before being added, so the floor's list uses
                        // the Device type rather than DeviceFloor.
                        var returnDevice = (Device)i;
                        returnitem.device.Add(returnDevice);
                    }
                    apiResult.Data.Add(returnitem);
                }
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }

        [HttpPost]
        [Route("api/GetAllfloorSVG")]
        public async Task<ActionResult<ApiResult<List<string>>>> GetAllfloorSVG(string guid)
        {
            ApiResult<List<String>> apiResult = new ApiResult<List<String>>(jwt_str);
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Returns only map names, one per non-deleted floor of the building, with no ORDER
                // BY, so their order is whatever the database returns.
                var whereString = @"  
                      SELECT 
	                    floor_map_name
                      FROM floor
                      where building_guid = @Guid and deleted = 0";
                // Each row's single column is mapped straight to a string.
                var result = await backendRepository.GetAllAsync<String>(whereString, new { Guid = guid });
                apiResult.Data = result;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
                return Ok(apiResult);
            }
            return Ok(apiResult);
        }
    }
}
