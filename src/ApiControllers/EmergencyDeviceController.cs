/*
 * Serves the emergency-response screens through authenticated POST endpoints. It provides lookup
 * lists (disasters, buildings with their floors, filtered devices, grouping entries, contact
 * members), the drill records, and a nested disaster tree built from device groups. Every action
 * first checks the inherited jwtlife flag and answers BadRequest with code 5000 when it is false.
 * Otherwise it queries through backendRepository and returns Ok with code 0000 and the data, or
 * code 9999 with a fixed message after logging only the exception message. The drill records link
 * up by guid: SaveAndOpenSimulationExercise inserts an emergency_event and returns its guid,
 * GetContentAndMakeItem creates or reuses emergency_item rows carrying an event_guid, NextStep
 * updates one such row's finished state, and Dohistorytotable reads the rows back for an
 * event_guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using FrontendWebApi.Models;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using System.Security.Cryptography;
using static FrontendWebApi.Models.EDFunction;
using System.Text.Json;
namespace FrontendWebApi.ApiControllers
{
    public class EmergencyDeviceController : MyBaseApiController<EmergencyDeviceController>
    {
        /// <summary>
        /// Both repositories come in through the constructor; every query in this controller goes
        /// through backendRepository.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;
        public EmergencyDeviceController(IBackendRepository backendRepository, IFrontendRepository frontendRepository) : base()
        {
                this.backendRepository = backendRepository;
                this.frontendRepository = frontendRepository;
        }

        [HttpPost("api/DisasterList")]
        public async Task<ActionResult<ApiResult<List<KeyValue>>>> DisasterList()
        {
            // This check-then-try pattern repeats in every action: code 5000 with BadRequest when
            // jwtlife is false, 0000 on success, and 9999 inside Ok when anything in the try block
            // throws.
            var apiResult = new ApiResult<List<KeyValue>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            var values = new List<KeyValue>();
            try
            {
                // Reads the disaster entries from the shared variable table, keeping only rows of
                // type 'disaster' that are not soft-deleted; system_value becomes Value and
                // system_key becomes Name.
                var sql = "select system_value as Value, system_key as Name from variable a where a.system_type = 'disaster' and a.deleted = 0";
                values = await backendRepository.GetAllAsync<KeyValue>(sql);

                apiResult.Code = "0000";
                apiResult.Data = values;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }

        [HttpPost("api/BuildInfoList")]
        public async Task<ActionResult<ApiResult<List<BuildingToF>>>> BuildInfoList()
        {
            var apiResult = new ApiResult<List<BuildingToF>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            var values = new List<building_floor>();
            var buildingToF = new List<BuildingToF>();
            try
            {
                // The floor is the driving table and the building is left-joined, so a floor
                // without a matching building still appears with a null building name. Sorting by
                // building_guid and then priority makes each building's floors contiguous and in
                // priority order.
                var sql = "select f.floor_guid ,f.full_name floorname,b.building_guid,b.full_name buildingname from floor f left join building b on b.building_guid = f.building_guid order by f.building_guid , f.priority";
                values = await backendRepository.GetAllAsync<building_floor>(sql);
                // LINQ GroupBy keeps the order in which keys first appear, so buildings come out
                // in the SQL order. For example, rows (B1,F1), (B1,F2), (B2,F3) give two entries:
                // B1 with floors F1 and F2, then B2 with F3.
                var group = values.GroupBy(a => a.building_guid).ToList();
                foreach (var x in group)
                {
                    // The guid and name are copied from the group's first row; every row in the
                    // group shares the same building_guid.
                    BuildingToF a = new BuildingToF()
                    {
                        building_guid = x.Select(a => a.building_guid).FirstOrDefault(),
                        building_name = x.Select(a => a.buildingname).FirstOrDefault(),
                        floors = new List<FloorForB>()
                    };

                    foreach (var xx in x)
                    {
                        FloorForB y = new FloorForB()
                        {
                            floor_guid = xx.floor_guid,
                            floor_name = xx.floorname
                        };
                        a.floors.Add(y);
                    }
                    buildingToF.Add(a);
                }

                apiResult.Code = "0000";
                apiResult.Data = buildingToF;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }

        [HttpPost("api/EmergencyDevice")]
        public async Task<ActionResult<ApiResult<List<deviceMenu>>>> EmergencyDevice(selectdevice selectdevice)
        {
            var apiResult = new ApiResult<List<deviceMenu>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            var values = new List<deviceMenu>();
            try
            {
                // The device subquery filters by building, by floor list and by layer3 list before
                // joining. The layer3 variable row is joined to its parent through
                // system_parent_id to get the layer2 value and name. The final WHERE on
                // dd.device_system_value keeps only devices that have a device_disaster row in the
                // requested disasters. A device linked to several of those disasters therefore
                // appears once per matching row.
                var sql = $@"select 
                                    d.device_guid,
                                    d.device_number,
                                    d.full_name AS device_name,
                                    d.building_guid,
                                    b.full_name AS building_name,
                                    CONCAT(b.ip_address , ':', b.ip_port) AS ip_address,
                                    v.layer2,
                                    v.layer2_name,
                                    v.system_value AS layer3,
                                    v.system_key AS layer3_name,
                                    dd.device_system_value AS disaster,
                                    ddd.system_key AS disaster_name,
                                    floor.full_name floorname,
                                    floor.floor_guid floorguid
                                    from 
                                        (SELECT * 
                                            FROM device d
                                        WHERE d.deleted = 0 
                                          AND d.building_guid = @building
                                          AND d.floor_guid in @floor
                                          AND d.device_system_category_layer3 IN @layer3) d
                                    left join floor on floor.floor_guid = d.floor_guid
                                    left join (
                                                SELECT 
                                                    v.*,
                                                    v2.system_key AS layer2_name,
                                                    v2.system_value AS layer2
                                                FROM (
                                                    select * 
                                                    from variable v 
                                                    where v.system_type = 'device_system_category_layer3') v
                                                LEFT JOIN variable v2 ON v2.deleted = 0 AND v.system_parent_id = v2.id
                                              ) v on v.system_value = d.device_system_category_layer3
                                    left join device_disaster dd on dd.device_guid = d.device_guid
                                    left join (select * from variable v where v.system_type = 'disaster') ddd on ddd.system_value = dd.device_system_value
                                    LEFT JOIN building b ON b.deleted = 0 AND d.building_guid = b.building_guid
                                    where dd.device_system_value IN @disasters
                                    ORDER BY d.device_number
                                    ";
                // The four selectdevice properties bind to @disasters, @floor, @layer3 and
                // @building. The three lists feed the IN clauses, and selectbuilding is compared
                // with a single equality.
                values = await backendRepository.GetAllAsync<deviceMenu>(sql, new { disasters = selectdevice.select_disasters, floor = selectdevice.select_Floors, layer3 = selectdevice.select_Layer3, building = selectdevice.selectbuilding }) ;

                apiResult.Code = "0000";
                apiResult.Data = values;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }
        [HttpPost("api/EmergencyDevice/SaveAndOpenSimulationExercise")]
        public async Task<ActionResult<ApiResult<string>>> SaveAndOpenSimulationExercise(Eventpost eventpost)
        {
            var apiResult = new ApiResult<string>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // The guid is generated here instead of by the database, so it can be returned to
                // the caller right after the insert without reading the row back.
                var newguid = Guid.NewGuid();
                // The dictionary keys carry the @ prefix and name the emergency_event columns that
                // AddOneByCustomTable inserts. The disaster, building, device and type values are
                // taken from the post as given.
                Dictionary<string, dynamic> value = new Dictionary<string, dynamic>
                {
                    {"@emergency_event_guid",newguid },
                    {"@disaster",eventpost.disaster },
                    {"@building_guid",eventpost.build },
                    {"@device_guid",eventpost.device },
                    {"@type",eventpost.type },
                };
                await backendRepository.AddOneByCustomTable(value, "emergency_event");
                apiResult.Data = newguid.ToString();
                apiResult.Code = "0000";
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }
        /// <summary>
        /// 緊急應變辦理項目-大項目
        /// </summary>
        /// <param name="disaster">災害</param>
        [HttpPost("api/EmergencyDevice/GetBigsetting")]
        public async Task<ActionResult<ApiResult<List<SaveGrouping>>>> GetBigsetting(int disaster)
        {
            var apiResult = new ApiResult<List<SaveGrouping>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Setting groups are stored as variable rows of type 'DisasterSetting' whose
                // parent id is the disaster. The inner join to a 'Verify' child row means a group
                // without such a child is left out. A group with two Verify children appears
                // twice, each time with its own verify value.
                string txt = $@"  
                      select 
                      v.id id,
                      v.system_key name,
                      f.system_value verify
                      from variable v 
                      join variable f on v.id = f.system_parent_id and f.system_type = 'Verify'
                      where v.system_type = 'DisasterSetting' 
                      and v.system_parent_id = '{disaster}' 
                      and v.deleted = 0 
                      order by v.system_priority";
                var DepartmentModel = await backendRepository.GetAllAsync<SaveGrouping>(txt);
                apiResult.Data = DepartmentModel;
                apiResult.Code = "0000";
                // This success message is sent on every successful read, even though nothing is
                // added here.
                apiResult.Msg = "新增成功";
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
            }
            return Ok(apiResult);
        }
        /// <summary>
        /// 取得緊急應變辦理細部項目
        /// </summary>
        /// <param name="selectsetting">大項目id</param>
        [HttpPost("api/EmergencyDevice/GetEmergencySetting")]
        public async Task<ActionResult<ApiResult<List<EmergencySettingTable>>>> GetEmergencySetting(int selectsetting)
        {
            var values = new List<EmergencySettingTable>();
            var apiResult = new ApiResult<List<EmergencySettingTable>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Returns the detailed step rows of emergency_setting for one group id, skipping
                // deleted rows and sorting by priority. The group's display name comes from the
                // variable row whose id equals big_setting, and it stays null if that row is
                // missing.
                var sql = $@"
                    select v.system_key big_setting_name,es.* from emergency_setting es left join variable v on es.big_setting = v.id
                    where es.big_setting = {selectsetting} and es.deleted = 0 order by es.priority";
                var tables = await backendRepository.GetAllAsync<EmergencySettingTable>(sql);
                values = tables;
                apiResult.Code = "0000";
                apiResult.Data = values;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }

        /// <summary>
        /// 取得建立
        /// </summary>
        [HttpPost("api/EmergencyDevice/GetContentAndMakeItem")]
        public async Task<ActionResult<ApiResult<EmergencyitemWithguid>>> GetContentAndMakeItem(Emergencyitempost post)
        {
            var apiResult = new ApiResult<EmergencyitemWithguid>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // The setting row is looked up by emergency_guid only, with the group name
                // attached. When make_item is not 1, the response carries just this row and no
                // emergency_item_guid is assigned here.
                var Emergency_Setting_tables = await backendRepository.GetOneAsync<EmergencyitemWithguid>(@"
                    select v.system_key big_setting_name,es.* from emergency_setting es left join variable v on es.big_setting = v.id
                    where es.emergency_guid = @emergency_guid", new { emergency_guid = post.emergency_guid });
                // With make_item equal to 1, each (event_guid, big_setting, step_setting)
                // combination maps to a single emergency_item. The first call inserts the row, and
                // later calls find it and return the same guid, so calling this repeatedly does
                // not add duplicates.
                if (post.make_item == 1)
                {
                    var itemguid = await backendRepository.GetOneAsync<string>("select emergency_item_guid from emergency_item where event_guid = @event_guid and big_setting = @big_setting and step_setting = @step_setting", new { event_guid = post.event_guid, big_setting = post.big_setting, step_setting = post.step_setting });
                    if (itemguid == null)
                    {
                        var newguid = Guid.NewGuid();
                        Dictionary<string, dynamic> value = new Dictionary<string, dynamic>
                        {
                            {"@emergency_item_guid",newguid },
                            {"@event_guid",post.event_guid },
                            {"@big_setting",post.big_setting },
                            {"@step_setting",post.step_setting },
                            {"@created_by",myUser.userinfo_guid }
                        };
                        // The new item records the current user as its creator. Its finished and
                        // reason fields are left for NextStep to fill in later.
                        await backendRepository.AddOneByCustomTable(value, "emergency_item");
                        Emergency_Setting_tables.emergency_item_guid = newguid.ToString();
                    }
                    else
                    {
                        Emergency_Setting_tables.emergency_item_guid = itemguid;
                    }
                }
                apiResult.Code = "0000";
                apiResult.Data = Emergency_Setting_tables;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }
        /// <summary>
        /// 到下一步驟更動資料
        /// </summary>
        [HttpPost("api/EmergencyDevice/NextStep")]
        public async Task<ActionResult<ApiResult<string>>> NextStep(Itempost item)
        {
            var result = new ApiResult<string>();
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }
            // The finished code is derived from choose: 0 becomes 1, and every other value becomes
            // 2. For example, choose = 1 stores finished 2 together with a reason, while choose =
            // 5 stores finished 2 with no reason.
            byte Finished = 0;
            if (item.choose == 0)
            {
                Finished = 1;
            }
            else
            {
                Finished = 2;
            }
            try
            {
                Dictionary<string, dynamic> value = new Dictionary<string, dynamic>
                {
                    {"@finished",Finished},
                    {"@updated_by",myUser.userinfo_guid },
                     {"@updated_at",DateTime.Now},
                };
                // The reason column is only written when choose is exactly 1. In every other case
                // any existing reason is left as it was.
                if (item.choose == 1)
                {
                    value.Add("@reason", item.reason);
                }
                // The row to update is matched by emergency_item_guid against item.eventguid.
                // Doubling each single quote keeps the value inside the quoted literal, and a null
                // value becomes an empty literal because the null-conditional yields null inside
                // the interpolation.
                await backendRepository.UpdateOneByCustomTable(value, "emergency_item", $"emergency_item_guid = '{Convert.ToString(item.eventguid)?.Replace("'", "''")}'");

                result.Code = "0000";
                result.Msg = "更新成功";
            }
            catch (Exception err)
            {

                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                var jsonString = JsonSerializer.Serialize(item);
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);

            }
            return Ok(result);
        }

        [HttpPost("api/EmergencyDevice/GetGroupingList")]
        public async Task<ActionResult<ApiResult<List<KeyValueID>>>> GetGroupingList(int system_parent_id)
        {
            var apiResult = new ApiResult<List<KeyValueID>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            var values = new List<KeyValueID>();    
            try
            {
                // Lists the grouping entries (id, key and value) stored as variable rows of type
                // 'grouping' under the given parent id, in system_priority order.
                var sql = $@"select id, system_key as name,system_value as value from variable where deleted = 0 and system_parent_id = {system_parent_id} and system_type = 'grouping' order by system_priority";
                values = await backendRepository.GetAllAsync<KeyValueID>(sql);
                apiResult.Data = values;
                apiResult.Code = "0000";
            }
            catch(Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
           
            return Ok(apiResult);
        }

        /// <summary>
        /// 撈取指定事件資訊
        /// </summary>
        ///  /// <param name="eventguid">該次event演練資訊guid</param>
        [HttpPost("api/EmergencyDevice/Dohistorytotable")]
        public async Task<ActionResult> Dohistorytotable(string eventguid)
        {
            var eventvalue = new List<Eventitem>();
            var apiResult = new ApiResult<List<Eventitem>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // A null eventguid is replaced with an empty string, so the query always gets a
                // string parameter. The result is every emergency_item row for that event, deleted
                // or not.
                var values = await backendRepository.GetAllAsync<Eventitem>($@"select * from emergency_item where event_guid = @Guid",new { Guid = eventguid ?? ""});
                eventvalue = values;
                apiResult.Data = eventvalue;
                apiResult.Code = "0000";
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            // Unlike most actions here, the result is wrapped in an anonymous object, so the JSON
            // body is shaped as { apiResult: {...} } and not as the ApiResult itself. The
            // unauthorized branch above still returns the bare ApiResult.
            return Json(new { apiResult });
        }

        /// <summary>
        /// 取得通訊錄
        /// </summary>
        ///  /// <param name="selectgroupidlist">被選擇的組別id</param>
        [HttpPost("api/EmergencyDevice/EmergencyContactTable")]
        public async Task<ActionResult> EmergencyContactTable(List<int> selectgroupidlist)
        {
            var emergencyContactTable = new List<EmergencyContactTable>();
            var apiResult = new ApiResult<List<EmergencyContactTable>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // Returns the non-deleted members of the selected groups. Each row also gets the
                // group's name from the variable row whose id matches its grouping, and the
                // department's name from a non-deleted 'department' variable matched by
                // system_value.
                var values = await backendRepository.GetAllAsync<EmergencyContactTable>(@"
                    select  v.system_key groupingName,va.system_key departmentName,em.* from emergency_member em left join variable v on em.grouping = v.id
                    left join (select * from variable vs where vs.system_type = 'department' and vs.deleted = 0) va on va.system_value = em.department
                    where em.grouping in @groupinglist and em.deleted = 0", new { groupinglist = selectgroupidlist });
                emergencyContactTable = values;
                apiResult.Code = "0000";
                apiResult.Data = emergencyContactTable;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Json(new { apiResult });
        }

        /// <summary>
        /// 取得緊急應變辦理項目相關聯動方式
        /// </summary>
        [HttpPost("api/EmergencyDevice/GetDeviceGroup")]
        public async Task<ActionResult<ApiResult<List<GetDeviceGroup>>>> GetDeviceGroup()
        {
            var deviceGroups = new List<EmergencyDeviceGroup>();
            var apiResult = new ApiResult<List<GetDeviceGroup>>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            var finalDeviceGroup = new List<GetDeviceGroup>();
            try
            {
                // Only device_group rows with a nonzero device_disaster are read, each labelled
                // with names from the variable, building and floor tables. The ORDER BY sets the
                // priority order at every level, and the nested GroupBy calls below keep that
                // order because each level groups in first-appearance order.
                var values = await backendRepository.GetAllAsync<EmergencyDeviceGroup>(@"
                    select dg.*,vd.system_key disater_name,b.full_name building_name,f.full_name floor_name,v2.system_key system_category_layer2,v3.system_key system_category_layer3 from (SELECT * FROM device_group dg WHERE dg.device_disaster != 0) dg
                    left join (select * from variable v where v.system_type = 'disaster' and v.deleted = 0) vd on vd.system_value = dg.device_disaster
                    left join building b on b.building_guid = dg.device_building_guid
                    left join floor f on f.floor_guid = dg.device_floor_guid
                    left join (select * from variable v where v.system_type = 'device_system_category_layer2' and v.deleted = 0) v2 on v2.system_value = dg.device_system_category_layer2
                    left join (select * from variable v where v.system_type = 'device_system_category_layer3' and v.deleted = 0) v3 on v3.system_value = dg.device_system_category_layer3
                    order by vd.system_priority,b.priority,f.priority,v2.system_priority,v3.system_priority", null);
                deviceGroups = values;
                //每個disaster
                //先group一個List<EmergencyDeviceGroup>
                ////對他再group，每個disaster裡面有哪些building 
                var deviceGroup = deviceGroups.GroupBy(a => a.device_disaster);
                foreach (var x in deviceGroup)
                {
                    GetDeviceGroup b = new GetDeviceGroup()
                    {
                        Value = x.Key,
                        Name = x.Select(a => a.disater_name).FirstOrDefault()?.ToString(),
                        groupBuildings = new List<GroupBuildings>()
                    };
                    var buildingGroup = x.GroupBy(a => a.device_building_guid);
                    //1.每個disaster的每個building
                    //2.先group一個List<EmergencyDeviceGroup>
                    ////對他再group，每個building裡面有哪些floor
                    b.groupBuildings = new List<GroupBuildings>();
                    foreach (var building in buildingGroup)
                    {
                        // In this method the building-level device_amount is set to 0 and not
                        // summed from its children.
                        GroupBuildings a = new GroupBuildings()
                        {
                            guid = building.Key,
                            name = building.Select(a => a.building_name).FirstOrDefault()?.ToString(),
                            device_amount = 0,
                            groupFloors = new List<GroupFloor>()
                        };
                        var floorGroup = building.GroupBy(a => a.device_floor_guid);
                        foreach (var floor in floorGroup)
                        {
                            GroupFloor c = new GroupFloor()
                            {
                                guid = floor.Key,
                                name = floor.Select(a => a.floor_name).FirstOrDefault()?.ToString(),
                                groupLayer2s = new List<GroupLayer2>()
                            };
                            var layer2Group = floor.GroupBy(a => a.device_system_category_layer2);
                            foreach (var layer2 in layer2Group)
                            {
                                // The layer2 device_amount is also left at 0. Only layer3 nodes
                                // carry a count.
                                GroupLayer2 d = new GroupLayer2()
                                {
                                        value = layer2.Key,
                                        name = layer2.Select(a => a.system_category_layer2).FirstOrDefault()?.ToString(),
                                        device_amount = 0,
                                        groupLayer3s = new List<GroupLayer3>()
                                   };
                                var layer3Group = layer2.GroupBy(a => a.device_system_category_layer3);
                                foreach (var layer3 in layer3Group)
                                {
                                    // A layer3 node takes device_amount and its name from the
                                    // first row of its group, so the count of any further rows
                                    // with the same layer3 key under this floor and layer2 is not
                                    // added.
                                    GroupLayer3 e = new GroupLayer3()
                                    {
                                        value = layer3.Key,
                                        name = layer3.Select(a => a.system_category_layer3).FirstOrDefault()?.ToString(),
                                        device_amount = layer3.Select(a => a.device_amount).FirstOrDefault()
                                    };
                                    d.groupLayer3s.Add(e);
                                }
                                c.groupLayer2s.Add(d);
                            }
                            a.groupFloors.Add(c);
                        }
                        b.groupBuildings.Add(a);
                    }
                    finalDeviceGroup.Add(b);
                }
                apiResult.Code = "0000";
                apiResult.Data = finalDeviceGroup;
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }
        /// <summary>
        /// 驗證密碼是否正確
        /// </summary>
        [HttpPost("api/EmergencyDevice/CheckVerifybool")]
        public async Task<ActionResult<ApiResult<bool>>> CheckVerifybool(string pass)
        {
            var apiResult = new ApiResult<bool>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }
            try
            {
                // A null pass skips the hashing call and leaves passvalue as an empty string.
                // Otherwise passvalue is whatever GetSHA256Encryption returns for the input.
                var fun = new EDFunction();
                var passvalue = "";
                if (pass != null)
                {
                    passvalue = fun.GetSHA256Encryption(pass);
                }
                // This GetAllAsync overload takes a table name and a condition. The answer is true
                // when at least one userinfo row has the fixed role_guid and a password equal to
                // passvalue, and false when none does. The result list itself is only counted.
                var SHsigh = await backendRepository.GetAllAsync<string>("userinfo", " role_guid = 'B0556AD7-C1E1-47A1-A1F1-802E22714B33' and password = '" + passvalue + "'");
                if (SHsigh.Count==0)
                {
                    apiResult.Data = false;
                }
                else
                {
                    apiResult.Data = true;
                }
                apiResult.Code = "0000";
            }
            catch (Exception err)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + err.Message);
            }
            return Ok(apiResult);
        }

    }   
}
