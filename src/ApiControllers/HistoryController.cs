/*
 * Serves the history pages over HTTP: it writes posted history rows into an Excel file under
 * wwwroot, builds the building, floor, system and device trees a user's role may see, stores
 * per-user named device sets, and fetches recorded point values from an oBIX server. Each action
 * fills an ApiResult, setting Code "0000" on success and "9999" with a logged message when an
 * exception escapes. All but the Excel export first return 400 with Code "5000" when the inherited
 * jwtlife is false. Flat SQL rows are grouped in memory into nested models, and changing, renaming
 * or removing a saved set first looks it up among the caller's non-deleted rows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Repository.BackendRepository.Interface;
using Repository.BaseRepository.Interface;
using Repository.FrontendRepository.Implement;
using Repository.FrontendRepository.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Relies on the inherited jwt_str, jwtlife, myUser, Logger, controllerName and actionName,
    /// which every action below reads for the response, the user's account or guid, and error
    /// logging.
    /// </summary>
    public class HistoryController : MyBaseApiController<EmergencyRecordController>
    {
        /// <summary>
        /// Used only by GetDevice and LookRealTime; every other query and write in this class goes
        /// through frontendRepository.
        /// </summary>
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;

        /// <summary>
        /// Both repositories arrive through constructor injection; the controller keeps no other
        /// state, so each request works only from its arguments and the inherited user data.
        /// </summary>
        public HistoryController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        /// <summary>
        /// 歷史資料匯出Excel
        /// </summary>
        /// <param name="lhe"></param>
        /// <returns></returns>
        public ActionResult<ApiResult<string>> OpeExportExcel([FromBody] List<HistoryExport> lhe)
        {
            ApiResult<string> result = new ApiResult<string>(null);
            // A null or empty list returns at once with Code 0001 and no file is written; the bare
            // result becomes a 200 response through the ActionResult<T> conversion.
            if (lhe == null || lhe.Count == 0)
            {
                result.Code = "0001";
                result.Msg = "沒有資料匯入";
                return result;
            }
            try
            {
                var strFileName = "";


                // Only the first row decides the name: for dateType "month" it is starttime as
                // yyyy-MM; otherwise it is starttime as yyyy-MM-dd, followed by "_" and endtime as
                // yyyy-MM-dd when endtime has a value. Rows with other ranges still land in this
                // one file.
                var yearMonthDate = lhe.FirstOrDefault().dateType == "month" ? lhe.FirstOrDefault().starttime.ToString("yyyy-MM") : lhe.FirstOrDefault().endtime.HasValue ? lhe.FirstOrDefault().starttime.ToString("yyyy-MM-dd") + "_" + lhe.FirstOrDefault().endtime.Value.ToString("yyyy-MM-dd") : lhe.FirstOrDefault().starttime.ToString("yyyy-MM-dd");
                strFileName = "歷史資料_" + yearMonthDate + ".xlsx";

                // Files go to wwwroot/excel/history below the process's current directory; the
                // folder is created on first use.
                var filePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "excel", "history");
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                // FileMode.Create overwrites an existing file of the same name, so two exports for
                // the same date range share one file and the later one replaces the earlier.
                using (FileStream fs = new FileStream(Path.Combine(filePath, strFileName), FileMode.Create, FileAccess.Write))
                {
                    // 創建Workbook
                    IWorkbook workbook = new XSSFWorkbook();

                    // 創建Font
                    IFont font = workbook.CreateFont();
                    font.FontName = "新細明體";
                    font.FontHeightInPoints = 12;

                    // 創建CellStyle
                    ICellStyle cellStyle = workbook.CreateCellStyle();
                    cellStyle.SetFont(font);
                    cellStyle.Alignment = HorizontalAlignment.Center;
                    cellStyle.VerticalAlignment = VerticalAlignment.Center;

                    IFont serialFont = workbook.CreateFont();
                    serialFont.FontName = "Times New Roman";
                    serialFont.FontHeightInPoints = 12;

                    IFont ABCFont = workbook.CreateFont();
                    ABCFont.FontName = "新細明體";
                    ABCFont.FontHeightInPoints = 18;
                    ABCFont.IsBold = true;

                    ICellStyle ABCStyle = workbook.CreateCellStyle();
                    ABCStyle.SetFont(ABCFont);
                    ABCStyle.Alignment = HorizontalAlignment.Center;
                    ABCStyle.VerticalAlignment = VerticalAlignment.Center;


                    ICellStyle cellStyle2 = workbook.CreateCellStyle();
                    cellStyle2.SetFont(font);
                    cellStyle2.Alignment = HorizontalAlignment.Left;
                    cellStyle2.VerticalAlignment = VerticalAlignment.Center;

                    ICellStyle titleStyle = workbook.CreateCellStyle();
                    titleStyle.SetFont(font);
                    titleStyle.Alignment = HorizontalAlignment.Center;
                    titleStyle.VerticalAlignment = VerticalAlignment.Center;
                    titleStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Thin;
                    titleStyle.BorderBottom = NPOI.SS.UserModel.BorderStyle.Thin;
                    titleStyle.BorderRight = NPOI.SS.UserModel.BorderStyle.Thin;
                    titleStyle.BorderLeft = NPOI.SS.UserModel.BorderStyle.Thin;

                    ICellStyle serialStyle = workbook.CreateCellStyle();
                    serialStyle.SetFont(serialFont);
                    serialStyle.Alignment = HorizontalAlignment.Left;
                    serialStyle.VerticalAlignment = VerticalAlignment.Center;
                    serialStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Thin;
                    serialStyle.BorderBottom = NPOI.SS.UserModel.BorderStyle.Thin;
                    serialStyle.BorderRight = NPOI.SS.UserModel.BorderStyle.Thin;
                    serialStyle.BorderLeft = NPOI.SS.UserModel.BorderStyle.Thin;
                    serialStyle.WrapText = true;



                    // One sheet; the row index aa is 0 for the header and is incremented before
                    // each data row, so the n-th HistoryExport lands on row n.
                    ISheet sheet = workbook.CreateSheet("歷史資料");
                    var aa = 0;
                    IRow headerRow = sheet.CreateRow(aa);

                    // NPOI column widths are in 1/256 of a character, so 7680 / 256 gives each of
                    // the four columns a width of 30 characters.
                    sheet.SetColumnWidth(0, 7680);
                    sheet.SetColumnWidth(1, 7680);
                    sheet.SetColumnWidth(2, 7680);
                    sheet.SetColumnWidth(3, 7680);

                    // The header cells, category, device name, value and record time, each use the
                    // bordered titleStyle.
                    ICell cell = headerRow.CreateCell(0);
                    cell.SetCellValue("類別");
                    cell.CellStyle = titleStyle;

                    cell = headerRow.CreateCell(1);
                    cell.SetCellValue("設備名稱");
                    cell.CellStyle = titleStyle;

                    cell = headerRow.CreateCell(2);
                    cell.SetCellValue("數值");
                    cell.CellStyle = titleStyle;

                    cell = headerRow.CreateCell(3);
                    cell.SetCellValue("記錄時間");
                    cell.CellStyle = titleStyle;

                    if (lhe.Count > 0)
                    {
                        foreach (HistoryExport h in lhe)
                        {
                            aa++;
                            headerRow = sheet.CreateRow(aa);

                            // Every data row gets the same four columns in header order, all in
                            // the centered 12-point cellStyle, without borders.
                            for (int i = 0; i < 4; i++)
                            {
                                cell = headerRow.CreateCell(i);
                                if (i == 0)
                                {
                                    cell.SetCellValue(h.type);
                                }
                                if (i == 1)
                                {
                                    cell.SetCellValue(h.deviceName);
                                }
                                if (i == 2)
                                {
                                    // Written as a double so the cell holds a numeric value rather
                                    // than text.
                                    cell.SetCellValue((double)(h.value)); //設定數值
                                }
                                if(i == 3)
                                {
                                    // Seconds are dropped and replaced by ":00", so a reading at
                                    // 14:07:42 is written as "... 14:07:00"; the cell holds text,
                                    // not an Excel date.
                                    cell.SetCellValue(h.timestamp.ToString("yyyy-MM-dd HH:mm") + ":00");
                                }
                                cell.CellStyle = cellStyle;
                            }
                        }
                    }
                    // 保存Workbook
                    workbook.Write(fs);
                }

                result.Code = "0000";
                // Data carries only "history/" plus the file name, that is the part of the path
                // below wwwroot/excel.
                result.Data = "history/" + strFileName;

            }
            catch (Exception ex)
            {
                // Any exception from file or workbook work ends here with Code 9999; only
                // ex.Message is logged, not the stack trace.
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
                return Ok(result);
            }


            return Ok(result);
        }


        /// <summary>
        /// 取得新增 EC、BD 歷史資料所需的東西主系統副系統樓層
        /// </summary>
        /// <param name="hf"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/GetMainSub")]
        public async Task<ActionResult<ApiResult<History_MainSubBuildFloor>>> GetMainSub([FromBody] HistoryFind hf)
        {
            ApiResult<History_MainSubBuildFloor> result = new ApiResult<History_MainSubBuildFloor>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            // A missing building_tag returns 200 with Code 0002 before any query runs.
            if (string.IsNullOrEmpty(hf.building_tag))
            {
                result.Code = "0002";
                result.Msg = "必須選擇東別";
                return result;
            }

            try
            {
                // One row per visible device: the role's auth pages pick sub-system rows in
                // variable through ShowView = id, system_parent_id leads to the main system, and
                // devices are matched on both tags and on the page's building, leaving out deleted
                // ones. distinct drops the repeats several matching auth rows would create, and
                // ordering by both system_priority values sets the order of the groups built
                // below.
                var main_system_sql = $@"select distinct v1.system_key main_name, v1.system_value main_system_tag, v2.system_key sub_name, v2.system_value sub_system_tag, v1.system_priority, v2.system_priority,
                                       d.device_number, d.full_name as device_full_name, d.device_serial_tag
                        from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join variable v2 on b.ShowView = v2.id and v2.system_type = @sub_system_type
                        join variable v1 on v1.id = v2.system_parent_id and v1.system_type = @main_system_type
                        join device d on v1.system_value = d.device_system_tag and v2.system_value = d.device_name_tag and d.deleted = 0
                        where c.account = @account and b.building_tag = @building_tag and d.device_building_tag = b.building_tag
                        order by v1.system_priority, v2.system_priority";

                // sub_system_type and main_system_type are not locals of this method; they are
                // inherited values, while building_tag comes from the request.
                var dbsub = await frontendRepository.GetAllAsync<HistoryDBMainSub>(main_system_sql, new { account = myUser.account, sub_system_type= sub_system_type, main_system_type = main_system_type, hf.building_tag });

                // Returns the requested building only when one of the user's auth pages points at
                // it, otherwise an empty list; floors are not queried here.
                var build_sql = $@"select distinct d.building_guid,d.full_name,d.priority from role_auth a
                        join auth_page b on a.AuthCode = b.AuthCode
                        join userinfo c on c.role_guid = a.role_guid
                        join building d on d.building_tag = b.building_tag
                        where c.account = @account and d.building_tag = @building_tag
                        order by d.priority 
                        ";

                var history_Builds = await frontendRepository.GetAllAsync<History_Build>(build_sql,
                    new { account = myUser.account, building_tag = hf.building_tag });

                List<History_Build> b = history_Builds;

                // GroupBy keeps groups in order of first appearance, so main systems come out in
                // the system_priority order of the SQL.
                var main_group = dbsub.GroupBy(a => a.main_system_tag).ToList();

                result.Data = new History_MainSubBuildFloor();
                result.Data.history_Main_Systems = new List<History_Main_system>();

                foreach (var main in main_group)
                {
                    History_Main_system hms = new History_Main_system();
                    hms.main_system_tag = main.Select(a => a.main_system_tag).FirstOrDefault();
                    hms.full_name = main.Select(a => a.main_name).FirstOrDefault();

                    // Re-filters the whole row set by this group's main tag and groups by sub tag,
                    // which yields the same rows in the same priority order as the current group.
                    var sub_group = dbsub.Where(x => x.main_system_tag == main.Select(m => m.main_system_tag).FirstOrDefault())
                        .GroupBy(x => x.sub_system_tag).ToList();

                    // The sub-system list, and below the device list, are null rather than empty
                    // when nothing sits beneath them, so callers have to handle null
                    // History_Sub_systems and device.
                    hms.History_Sub_systems = sub_group.Count > 0 ? new List<History_Sub_system>() : null;

                    foreach (var sub in sub_group)
                    {
                        History_Sub_system hss = new History_Sub_system();

                        hss.full_name = sub.Select(x => x.sub_name).FirstOrDefault();
                        hss.sub_system_tag = sub.Select(x => x.sub_system_tag).FirstOrDefault();

                        // Devices are the rows with this main and sub tag and a non-null
                        // device_number, kept in the SQL order.
                        var devLists = dbsub.Where(x => x.main_system_tag == main.Select(m => m.main_system_tag).FirstOrDefault()
                        && x.sub_system_tag == sub.Select(a => a.sub_system_tag).FirstOrDefault()
                            //查該主系統以及該副系統底下的設備
                            && x.device_number != null).ToList();

                        hss.device = devLists.Count > 0 ? new List<Device>() : null;

                        foreach (var dev in devLists)
                        {
                            Device d = new Device();
                            d.device_number = dev.device_number;
                            d.device_serial_tag = dev.device_serial_tag;
                            d.full_name = dev.device_full_name;

                            hss.device.Add(d);
                        }

                        hms.History_Sub_systems.Add(hss);
                    }

                    result.Data.history_Main_Systems.Add(hms);
                }

                // b is the building list from the second query, passed through unchanged.
                result.Data.history_Builds = b;
                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
                return Ok(result);
            }

            return Ok(result);
        }

        /// <summary>
        /// 東別、樓層、主系統、副系統、設備、細項
        /// </summary>
        /// <param name="hf"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/GetDevPoi")]
        public async Task<ActionResult<ApiResult<List<DeviceItem>>>> GetDevPoi([FromBody] HistoryFind hf)
        {
            ApiResult<List<DeviceItem>> result = new ApiResult<List<DeviceItem>>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            // An empty device_number returns Code 0002 without querying.
            if (string.IsNullOrEmpty(hf.device_number))
            {
                result.Code = "0002";
                result.Msg = "必須選擇設備";
                return result;
            }

            try
            {
                List<DeviceItem> listItems = new List<DeviceItem>();

                // device_number is read as underscore-separated parts: the third is taken as the
                // main system tag and the fourth as the sub-system tag, so "A_B_C_D_E" gives C and
                // D. With fewer than four parts the index throws and the catch returns Code 9999.
                var main_system_value = hf.device_number.Split('_')[2];
                var sub_system_value = hf.device_number.Split('_')[3];

                // Lists every non-deleted item of that main/sub pair flagged is_show_history = 1;
                // the items belong to the pair, so the device's own number only serves to find the
                // two tags.
                var dp_sql = $"select * from device_item where deleted = 0 and device_system_tag = @main_system_value and device_name_tag = @sub_system_value and is_show_history = 1";

                var device_item_list = await frontendRepository.GetAllAsync<DeviceItem>(dp_sql, new { main_system_value, sub_system_value });

                listItems = device_item_list;

                result.Data = listItems;

                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
                return Ok(result);
            }

            return Ok(result);
        }

        /// <summary>
        /// (弃用)
        /// </summary>
        /// <param name="postDevice"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/GetDevice")]
        public async Task<ActionResult<ApiResult<List<History_GetDevice>>>> GetDevice(History_PostDevice postDevice)
        {
            ApiResult<List<History_GetDevice>> result = new ApiResult<List<History_GetDevice>>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                // WHERE parts are collected and joined with AND; d.deleted = 0 is always present,
                // and each other clause is added only when its filter has values, so an empty
                // request lists every non-deleted device.
                var whereList = new List<string>();
                whereList.Add($@"d.deleted = 0");
                if (postDevice.SelectBuildings != null && postDevice.SelectBuildings.Count() > 0)
                {
                    whereList.Add($@"d.building_guid in @builds");
                }

                if (postDevice.SelectFloors != null && postDevice.SelectFloors.Count() > 0)
                {
                    whereList.Add($@"d.floor_guid in @floor_guid");
                }

                if (postDevice.SelectSub != null && postDevice.SelectSub.Count() > 0)
                {
                    whereList.Add($@"d.sub_system_guid in @syss");
                }

                if (!string.IsNullOrEmpty(postDevice.Device_name))
                {
                    // Substring match on the device name; the wildcards are added in SQL so the
                    // search text stays a bound parameter.
                    whereList.Add($@"d.full_name LIKE CONCAT('%', @device_name, '%')");
                }


                // The joined clauses go inside the subquery, where alias d is the device table;
                // outside it d names sub_system, so these clauses always refer to device columns.
                string where = string.Join(" AND ", whereList);

                string sqlString = $@"SELECT
                                a.device_guid,
                                b.full_name building_name,
                                c.full_name main_name,
                                d.full_name sub_name,
                                d.full_name sub_name,
                                a.full_name device_name,
                                a.device_number
                            from (SELECT * 
                                    FROM device d
                                    WHERE {where}) a
                            join building b on b.building_guid = a.building_guid
                            join main_system c on c.main_system_guid = a.main_system_guid
                            join sub_system d on d.sub_system_guid = a.sub_system_guid
                            order by b.priority,c.priority,d.priority,a.priority";

                // All four values are passed every time; those whose clause was not added are
                // simply not referenced by the SQL.
                var lhgd = await backendRepository.GetAllAsync<History_GetDevice>(sqlString,
                    new
                    {
                        builds = postDevice.SelectBuildings,
                        floor_guid = postDevice.SelectFloors,
                        syss = postDevice.SelectSub,
                        device_name = postDevice.Device_name
                    });

                result.Data = lhgd;
                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
            }

            return Ok(result);
        }


        /// <summary>
        /// (弃用)
        /// </summary>
        [HttpPost]
        [Route("api/History/LookRealTime")]
        public async Task<ActionResult<ApiResult<List<History_PostItem>>>> LookRealTime(itemlist postDevice)
        {
            ApiResult<List<History_PostItem>> result = new ApiResult<List<History_PostItem>>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                // Items are joined to devices through sub_system_guid, so each requested device is
                // paired with every non-deleted item of its sub-system that has a unit, ordered by
                // building then device priority.
                var dp_sql = "select c.full_name building_name,b.device_number,b.full_name device_name,a.full_name item_name,a.points,a.unit \r\n" +
                    "                        from device_item a\r\n" +
                    "                        join device b on a.sub_system_guid = b.sub_system_guid\r\n" +
                    "                        join building c on c.building_guid = b.building_guid\r\n" +
                    "                        join sub_system d on d.sub_system_guid = b.sub_system_guid\r\n" +
                    "                        join main_system e on e.main_system_guid = b.main_system_guid\r\n" +
                    "                        where a.deleted = 0 and b.deleted = 0 and d.deleted = 0 and e.deleted = 0\r\n" +
                    "                        and a.unit is not null and b.device_number in @Device_number\r\n" +
                    "                        order by c.priority,b.priority\r\n" +
                    "                        ";

                // The device numbers of select_data form the IN list; a null select_data throws
                // and ends in Code 9999.
                var lhgd = await backendRepository.GetAllAsync<History_PostItem>(dp_sql, new
                {
                    Device_number = postDevice.select_data.Select(a => a.device_number).ToList()
                });

                result.Data = lhgd;

                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
            }

            return Ok(result);
        }


        /// <summary>
        /// 取得 EC / BD 即時資料中的建築物常用組合列表
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/RealTimeCombination")]
        public async Task<ActionResult<ApiResult<List<RealTimeCombination>>>> GetRealTimeCombination(PostRealTimeCombination post)
        {
            ApiResult<List<RealTimeCombination>> result = new ApiResult<List<RealTimeCombination>>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                // Rows start from the detail table; the LEFT JOIN brings in the header only when
                // it has this building and user, and WHERE rc.deleted = 0 drops rows without such
                // a header, since a NULL deleted fails the comparison. The inner joins also drop
                // details whose device, building, main or sub system is deleted. No ORDER BY is
                // given, so the row order is left to the database.
                var sql = $@"
                            SELECT
                             rc.combination_guid,
                             rc.full_name AS combination_full_name,
                             rcd.device_guid,
                             d.device_number,
                             d.full_name AS Device_full_name,
                             b.full_name AS Building_full_name,
                             ms.full_name AS Main_system_full_name,
                             ss.full_name AS Sub_system_full_name
                            FROM realtime_combination_detail rcd
                            LEFT JOIN 
                            (SELECT
                                rc.*
                             FROM realtime_combination rc
                             WHERE building_guid = @building_guid
                                AND userinfo_guid = @userinfo_guid
                            ) rc ON rcd.combination_guid = rc.combination_guid
                            JOIN device d ON d.deleted = 0 AND d.device_guid = rcd.device_guid
                            JOIN building b ON b.deleted = 0 AND b.building_guid = d.building_guid
                            JOIN main_system ms ON ms.deleted = 0 AND ms.main_system_guid = d.main_system_guid
                            JOIN sub_system ss ON ss.deleted = 0 AND ss.sub_system_guid = d.sub_system_guid
                            WHERE rc.deleted = 0";

                var realTimeCombinationRawData = await frontendRepository.GetAllAsync<RealTimeCombinationRawData>(
                    sql,
                    new
                    {
                        building_guid = post.building_guid,
                        userinfo_guid = myUser.userinfo_guid
                    }
                );


                // One group per combination guid; a combination whose detail rows were all
                // filtered out does not appear in the list.
                var combinationRawDataList = realTimeCombinationRawData
                    .GroupBy(x => x.Combination_guid).ToList();

                List<RealTimeCombination> realTimeCombinations = new List<RealTimeCombination>();

                foreach (var combinationRawData in combinationRawDataList)
                {
                    RealTimeCombination realTimeCombination = new RealTimeCombination();
                    realTimeCombination.Combination_guid = combinationRawData.Key;
                    // Header fields repeat on every detail row, so the first row of each group
                    // supplies the combination's name.
                    realTimeCombination.Combination_full_name = combinationRawData.First().Combination_full_name;
                    realTimeCombination.Details = new List<RealTimeCombinationDetail>();

                    foreach (var detailRawData in combinationRawData)
                    {
                        RealTimeCombinationDetail realTimeCombinationDetail = new RealTimeCombinationDetail();
                        realTimeCombinationDetail.Combination_guid = detailRawData.Combination_guid;
                        realTimeCombinationDetail.Device_guid = detailRawData.Device_guid;
                        realTimeCombinationDetail.Device_number = detailRawData.Device_number;
                        realTimeCombinationDetail.Device_full_name = detailRawData.Device_full_name;
                        realTimeCombinationDetail.Building_full_name = detailRawData.Building_full_name;
                        realTimeCombinationDetail.Main_system_full_name = detailRawData.Main_system_full_name;
                        realTimeCombinationDetail.Sub_system_full_name = detailRawData.Sub_system_full_name;
                        realTimeCombination.Details.Add(realTimeCombinationDetail);
                    }

                    realTimeCombinations.Add(realTimeCombination);
                }



                result.Data = realTimeCombinations;
                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
            }

            return Ok(result);
        }

        /// <summary>
        /// 儲存 EC / BD 即時資料中的常用組合
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/SaveRealTimeCombination")]
        public async Task<ActionResult<ApiResult<string>>> SaveRealTimeCombination(PostSaveRealTimeCombination post)
        {
            ApiResult<string> result = new ApiResult<string>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                // Save_type 1 inserts a new combination; any other value is handled as an update
                // of the combination named by Combination_guid.
                if (post.Save_type == 1)
                {
                    //新增
                    Guid realTimeCombinationGuid = Guid.NewGuid();
                    var realTimeCombination = new Dictionary<string, Object>();

                    // Keys carry the '@' prefix used in every custom-table call in this class; the
                    // new guid ties the header to its detail rows, and the caller's guid fills
                    // both userinfo_guid and created_by.
                    realTimeCombination = new Dictionary<string, Object>()
                    {
                        {"@combination_guid",realTimeCombinationGuid},
                        {"@building_guid",post.Building_guid},
                        {"@userinfo_guid",myUser.userinfo_guid},
                        {"@full_name",post.Full_name},
                        {"@created_by",myUser.userinfo_guid}
                    };
                    // Header and details are written in separate calls, so a failure while adding
                    // details ends in Code 9999 after the header has already been written.
                    await frontendRepository.AddOneByCustomTable(realTimeCombination, "realtime_combination");


                    var realTimeCombinationDetilList = new List<Dictionary<string, Object>>
                    {
                    };

                    // One detail row per posted device, duplicates included; a null Details throws
                    // into the catch.
                    foreach (var detail in post.Details)
                    {
                        var realTimeCombinationDetail = new Dictionary<string, Object>()
                        {
                            {"@combination_guid",realTimeCombinationGuid},
                            {"@device_guid",detail.Device_guid},
                            {"@created_by",myUser.userinfo_guid}
                        };

                        realTimeCombinationDetilList.Add(realTimeCombinationDetail);
                    }

                    await frontendRepository
                        .AddMutiByCustomTable(realTimeCombinationDetilList, "realtime_combination_detail");
                }
                else
                {
                    //修改
                    var whereStr = $@"deleted = 0 AND combination_guid = @combination_guid AND userinfo_guid = @userinfo_guid";


                    // The update path goes on only when the combination exists, is not deleted and
                    // has the caller's userinfo_guid.
                    var realTimeCombination = await frontendRepository.GetOneAsync<RealTimeCombination>(
                        "realtime_combination",
                        whereStr,
                        new
                        {
                            combination_guid = post.Combination_guid,
                            userinfo_guid = myUser.userinfo_guid
                        },
                        "");

                    // An unknown guid or one owned by another user returns Code 9996 with a
                    // message and changes nothing.
                    if (realTimeCombination == null)
                    {
                        result.Code = "9996";
                        result.Msg = "查無該常用組合";
                        return Ok(result);
                    }

                    // Detail rows for this guid are purged before the posted ones are added, so
                    // the saved set becomes exactly post.Details instead of a union with the old
                    // list; the header row and its name stay as they are.
                    await frontendRepository.PurgeOneAsync<string>(realTimeCombination.Combination_guid, "realtime_combination_detail", "combination_guid");
                    var realTimeCombinationDetilList = new List<Dictionary<string, Object>>
                    {
                    };

                    foreach (var detail in post.Details)
                    {
                        var realTimeCombinationDetail = new Dictionary<string, Object>()
                        {
                            {"@combination_guid",realTimeCombination.Combination_guid},
                            {"@device_guid",detail.Device_guid},
                            {"@created_by",myUser.userinfo_guid}
                        };

                        realTimeCombinationDetilList.Add(realTimeCombinationDetail);
                    }

                    await frontendRepository.AddMutiByCustomTable(realTimeCombinationDetilList, "realtime_combination_detail");
                }

                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
            }

            return Ok(result);
        }


        /// <summary>
        /// 編輯 EC / BD 即時資料中的常用組合
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/EditRealTimeCombination")]
        public async Task<ActionResult<ApiResult<string>>> EditRealTimeCombination(PostEditRealTimeCombination post)
        {
            ApiResult<string> result = new ApiResult<string>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                //修改
                var whereStr = $@"deleted = 0 AND combination_guid = @combination_guid AND userinfo_guid = @userinfo_guid";


                // Same ownership lookup as the update path of SaveRealTimeCombination:
                // non-deleted, matching guid and the caller's userinfo_guid.
                var realTimeCombination = await frontendRepository.GetOneAsync<RealTimeCombination>(
                    "realtime_combination",
                    whereStr,
                    new
                    {
                        combination_guid = post.Combination_guid,
                        userinfo_guid = myUser.userinfo_guid
                    },
                    "");

                // An unknown or foreign guid returns Code 9996 without setting Msg.
                if (realTimeCombination == null)
                {
                    result.Code = "9996";
                    return Ok(result);
                }
                else
                {
                    // Only the name and the update fields change; updated_at is the server's local
                    // time as yyyy-MM-dd HH:mm:ss text, and the detail rows are not touched.
                    var RealTimeCombinationUpdateDict = new Dictionary<string, Object>
                    {
                        {"@full_name",post.Full_name},
                        {"@updated_by",myUser.userinfo_guid},
                        {"@updated_at",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                    };
                    // The row is picked by the guid read back from the database, which is placed
                    // into the where text.
                    await frontendRepository.UpdateOneByCustomTable(RealTimeCombinationUpdateDict, "realtime_combination", "combination_guid = '" + realTimeCombination.Combination_guid + "'");
                }

                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
            }

            return Ok(result);
        }

        /// <summary>
        /// 移除 EC / BD 即時資料中的常用組合
        /// </summary>
        /// <param name="guid">要刪除的GUID</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/DeleteRealTimeCombination")]
        public async Task<ActionResult<ApiResult<string>>> DeleteRealTimeCombination(string guid)
        {
            ApiResult<string> result = new ApiResult<string>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                // The posted guid has to match a non-deleted combination owned by the caller
                // before anything is removed.
                var whereStr = $@"deleted = 0 AND combination_guid = @combination_guid AND userinfo_guid = @userinfo_guid";


                var realTimeCombination = await frontendRepository.GetOneAsync<RealTimeCombination>(
                    "realtime_combination",
                    whereStr,
                    new
                    {
                        combination_guid = guid,
                        userinfo_guid = myUser.userinfo_guid
                    },
                    "");

                if (realTimeCombination == null)
                {
                    result.Code = "9996";
                    return Ok(result);
                }
                else
                {
                    // DeleteOne is given only the header table; the listing query then hides
                    // detail rows whose header no longer passes its header filter.
                    await frontendRepository.DeleteOne(guid, "realtime_combination","combination_guid");
                }

                result.Code = "0000";
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
            }

            return Ok(result);
        }


        /// <summary>
        /// 取得 EC / BD 即時資料中左側建築物大項目的數據
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/GetHistoryFilterPanel")]
        public async Task<ActionResult<ApiResult<History_MainSubBuildFloor>>> GetHistoryFilterPanel(PostHistoryFilterPanel post)
        {
            ApiResult<History_MainSubBuildFloor> result = new ApiResult<History_MainSubBuildFloor>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                //取得建築與樓層
                var bwsql = $@"SELECT
                                            b.building_guid,
                                            b.full_name AS building_name,
                                            b.priority,
                                            f.floor_guid,
                                            f.full_name AS floor_name,
                                            f.priority
                                          FROM building b
                                          JOIN floor f ON f.deleted = 0 AND f.building_guid = b.building_guid
                                          WHERE b.building_guid IN (
                                                            SELECT
                                                                ap.building_guid
                                                            FROM role_auth ra
                                                            JOIN auth_page ap ON ra.AuthCode = ap.AuthCode
                                                            JOIN userinfo u ON u.role_guid = ra.role_guid WHERE u.account = @Account
                                                            )
                                          ORDER BY b.priority, f.priority";

                // Returns one row per non-deleted floor of each building reachable through the
                // user's auth pages, ordered by building then floor priority; a building without
                // such a floor yields no row and is absent from the panel.
                var bwRaws = await frontendRepository.GetAllAsync<BuildingFloorRawData>(bwsql, new { Account = myUser.account });

                // Grouping keeps first-appearance order, so buildings and their floors stay in
                // priority order.
                var bwGroup = bwRaws.GroupBy(x => x.building_guid).ToList();

                List<History_Build> history_Builds = new List<History_Build>();
                foreach (var build in bwGroup)
                {
                    var floorGroup = new List<History_Floor>();
                    foreach (var bw in build)
                    {
                        var floor = new History_Floor()
                        {
                            floor_guid = bw.floor_guid,
                            full_name = bw.floor_name
                        };
                        floorGroup.Add(floor);
                    }

                    // The building name comes from the first row of the group, since every row
                    // repeats it.
                    var historyBuild = new History_Build()
                    {
                        building_guid = build.Key,
                        full_name = build.First().building_name,
                        history_Floors = floorGroup
                    };
                    history_Builds.Add(historyBuild);

                }

                //取得系統
                var mssql = $@"SELECT
                                            ms.main_system_tag,
                                            ms.full_name AS main_name,
                                            ss.sub_system_tag,
                                            ss.full_name AS sub_name
                                        FROM sub_system ss
                                        JOIN main_system ms ON ms.deleted = 0 AND ss.main_system_guid = ms.main_system_guid
                                        WHERE ss.deleted = 0
                                        AND ss.sub_system_guid IN (
                                                                SELECT
                                                                    ap.ShowView
                                                                FROM role_auth ra
                                                                JOIN auth_page ap ON ra.AuthCode = ap.AuthCode
                                                                JOIN userinfo u ON u.role_guid = ra.role_guid WHERE u.account = @Account
                                                                )
                                        ORDER BY ms.priority, ss.priority";

                // Sub-systems are limited to those whose guid appears as ShowView on the user's
                // auth pages, with sub and main system both not deleted, ordered by main then sub
                // priority.
                var msRaws = await frontendRepository.GetAllAsync<HistoryDBMainSub>(mssql, new { Account = myUser.account });
                // Each main system becomes one group holding its sub-systems in that order; unlike
                // GetMainSub, no devices are attached.
                var msGroup = msRaws.GroupBy(x => x.main_system_tag).ToList();

                List<History_Main_system> history_Main_Systems = new List<History_Main_system>();
                foreach (var main in msGroup)
                {
                    List<History_Sub_system> history_Sub_systems = new List<History_Sub_system>();
                    foreach (var sub in main)
                    {
                        var history_Sub_system = new History_Sub_system()
                        {
                            sub_system_tag = sub.sub_system_tag,
                            full_name = sub.sub_name,
                        };
                        history_Sub_systems.Add(history_Sub_system);
                    }

                    var history_Main_System = new History_Main_system()
                    {
                        main_system_tag = main.Key,
                        full_name = main.First().main_name,
                        History_Sub_systems = history_Sub_systems
                    };

                    history_Main_Systems.Add(history_Main_System);

                }


                var data = new History_MainSubBuildFloor()
                {
                    history_Builds = history_Builds,
                    history_Main_Systems = history_Main_Systems
                };

                result.Code = "0000";
                result.Data = data;
            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + e.Message);
                return Ok(result);
            }
            return Ok(result);
        }

        /// <summary>
        /// 取得 EC / BD 即時資料中的紀錄資訊(注意東別不是全部)
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/History/GetHistoryRawData")]
        public async Task<ActionResult<ApiResult<List<HistoryRawData>>>> GetHistoryRawData(PostHistoryRawDataFilter post)
        {
            ApiResult<List<HistoryRawData>> result = new ApiResult<List<HistoryRawData>>(jwt_str);
            if (!jwtlife)
            {
                result.Code = "5000";
                return BadRequest(result);
            }

            try
            {
                // Supplies the AESDecrypt applied to the stored credentials below.
                EDFunction ef = new EDFunction();
                //取得Obix API需要的資訊

                ObixApiConfig oa = new ObixApiConfig();

                // The oBIX base URL, user name and password are rows of variable with system_type
                // obixConfig, told apart by system_key.
                string getSql = $@"SELECT system_value as Value, system_key as Name FROM variable WHERE deleted = 0 AND system_type = 'obixConfig'";

                var obixConfigList = await frontendRepository.GetAllAsync<KeyValue>(getSql, null);

                // A missing key gives null; ApiBase is used as stored and the request path is
                // appended straight after it, so it has to end with a slash.
                oa.ApiBase = obixConfigList.Where(x => x.Name == "ApiBase").Select(x => x.Value).FirstOrDefault();
                oa.UserName = ef.AESDecrypt(obixConfigList.Where(x => x.Name == "UserName").Select(x => x.Value).FirstOrDefault());
                oa.Password = ef.AESDecrypt(obixConfigList.Where(x => x.Name == "Password").Select(x => x.Value).FirstOrDefault());

                // Basic authentication value: "user:password" taken as ISO-8859-1 bytes and then
                // Base64-encoded.
                string encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(oa.UserName + ":" + oa.Password));
                // Device_number_point has the form device:point; the part before the first colon
                // names the device, and Distinct lists each device once, so "D1:P1" and "D1:P2"
                // give the single entry "D1".
                var DeviceNumberList = post.HistoryItems.Select(x => x.Device_number_point.Split(":")[0]).Distinct().ToList();

                //取得畫面顯示會需要用到的物件
                var sql = $@"SELECT
                                b.full_name AS building_name,
                                ms.full_name AS Main_system_name,
                                ss.full_name AS Sub_system_name,
                                temp.device_number,
                                temp.device_name,
                                temp.full_name AS item_name,
                                temp.points,
                                temp.unit
                                FROM ( SELECT
                                        di.*,
                                        d.building_guid,
                                        d.main_system_guid,
                                        -- d.sub_system_guid,
                                        d.device_number,
                                        d.full_name AS device_name,
                                        d.priority
                                        FROM device_item di
                                        JOIN device d ON d.deleted = 0 AND di.sub_system_guid = d.sub_system_guid
                                        WHERE di.deleted = 0 AND di.unit IS NOT NULL AND d.device_number IN @Device_number) temp
                                JOIN building b ON b.deleted = 0 AND temp.building_guid = b.building_guid
                                JOIN main_system ms ON ms.deleted = 0 AND temp.main_system_guid = ms.main_system_guid
                                JOIN sub_system ss ON ss.deleted = 0 AND temp.sub_system_guid = ss.sub_system_guid
                                ORDER BY b.priority, ms.priority, ss.priority, temp.priority";

                // These rows supply display names and units for each device item; they only label
                // the fetched values and never decide which points are queried.
                var guides = await frontendRepository.GetAllAsync<DeviceItemInfo>(sql, new { Device_number = DeviceNumberList });
                //YYYY-MM-DDTHH-mm-ss.000+08:00
                var start_time = string.Format("{0}T00:00:00.000+08:00", post.Start_timstamp);
                // Start is midnight of Start_timstamp and end is 23:59:59 of End_timstamp, both at
                // +08:00, so both days are covered in full; the two inputs have to be date text
                // that fits before the "T".
                var end_time = string.Format("{0}T23:59:59.000+08:00", post.End_timstamp);
                // The same HistoryFilter body is posted for every point.
                string xmlData = $@"<obj is='obix: HistoryFilter'>
                                                <abstime name = 'start' val = '{start_time}' />
                                                <abstime name = 'end' val = '{end_time}' />
                                            </obj>";

                // One XmlDocument is reused; each LoadXml replaces the previous content.
                XmlDocument doc = new XmlDocument();
                List<HistoryRawData> lhrd = new List<HistoryRawData>();
                // Collects the path names of points for which the server answered with an err
                // element.
                List<string> errorList = new List<string>();

                // One synchronous POST per item, in order; a failed request or unreadable reply
                // throws, and the whole action returns Code 9999, discarding values already read.
                foreach (var item in post.HistoryItems)
                {

                    // The colon becomes an underscore in the URL, so "D1:P1" requests the history
                    // named D1_P1.
                    string return_xml_string = item.Device_number_point.Replace(":", "_");

                    // Below ApiBase the path holds a fixed folder name, then the point's history
                    // name and the ~historyQuery operation.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(oa.ApiBase + "obix/histories/CalveRio/" + return_xml_string + "/~historyQuery/");
                    request.Method = "POST";
                    request.Headers.Add("Authorization", "Basic " + encoded);

                    request.PreAuthenticate = true;

                    byte[] xmlBytes = Encoding.UTF8.GetBytes(xmlData);

                    using (Stream xmlStream = request.GetRequestStream())
                    {
                        xmlStream.Write(xmlBytes, 0, xmlBytes.Length);
                    }

                    using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    using StreamReader reader = new StreamReader(response.GetResponseStream());
                    // The reply is XML despite the variable name; it is parsed and turned into
                    // JSON so fields can be read as JTokens, where XML attributes appear as keys
                    // starting with "@".
                    string json = reader.ReadToEnd();

                    doc.LoadXml(json);
                    string JsonValue = JsonConvert.SerializeXmlNode(doc);
                    JObject objs = (JObject)JsonConvert.DeserializeObject(JsonValue);

                    // A root err element marks the point as failed; a root obj is read only when
                    // its int child named count holds a value above zero.
                    if (objs.ContainsKey("err"))
                    {
                        errorList.Add(return_xml_string);
                    }
                    else if (objs.ContainsKey("obj"))
                    {
                        var count = objs["obj"]["int"];
                        if (count != null && count["@name"].ToString() == "count" &&
                            Convert.ToInt32(count["@val"].ToString()) > 0)
                        {


                            var list = objs["obj"]["list"];
                            if (list != null && list["obj"].HasValues)
                            {
                                // With a single record the XML-to-JSON step yields one object
                                // instead of an array, so it is wrapped in a new JArray; with two
                                // or more records it is already an array.
                                foreach (JToken t in list["obj"] as JArray ?? new JArray(list["obj"]))
                                {
                                    HistoryRawData hrd = new HistoryRawData();

                                    // The label row is matched on device number and point; when
                                    // none matches, the record still goes out with only those two
                                    // fields filled.
                                    var splits = item.Device_number_point.Split(":");
                                    var device_number = splits[0];
                                    var point = splits[1];
                                    var guideitem = guides.Where(x => x.Device_number == device_number && x.Points == point).FirstOrDefault() ?? new DeviceItemInfo() { Device_number = device_number, Points = point };

                                    hrd.Building_name = guideitem.Building_name;
                                    hrd.Main_system_name = guideitem.Main_system_name;
                                    hrd.Sub_system_name = guideitem.Sub_system_name;
                                    hrd.Device_number = guideitem.Device_number;
                                    hrd.Device_name = guideitem.Device_name;
                                    hrd.Item_name = guideitem.Item_name;
                                    hrd.Points = guideitem.Points;
                                    hrd.Unit = guideitem.Unit;

                                    // abstime is parsed with its offset and turned into the
                                    // server's local time before formatting; the value is kept as
                                    // the text of the real element, and a record missing either
                                    // one throws into the catch.
                                    var timestampObj = t["abstime"]["@val"].ToString();
                                    hrd.Timestamp = Convert.ToDateTime(timestampObj).ToString("yyyy-MM-dd HH:mm:ss");
                                    hrd.Value = t["real"]["@val"].ToString();

                                    lhrd.Add(hrd);
                                }
                            }
                        }
                    }
                }

                // If any point failed, the call returns Code 9998 with the failed names joined by
                // commas in Msg, and the values of points that succeeded are not returned.
                if (errorList.Count() > 0)
                {
                    result.Code = "9998";
                    result.Msg = string.Join(",", errorList);
                    return Ok(result);
                }

                result.Code = "0000";
                result.Data = lhrd;

            }
            catch (Exception e)
            {
                result.Code = "9999";
                result.Msg = "系統內部錯誤，請聯絡管理者。";
                // Here the full exception text, stack trace included, is logged rather than just
                // the message.
                Logger.LogError($"【{controllerName}/{actionName}】" + e.ToString());
                return Ok(result);
            }

            return Ok(result);
        }
    }
}
