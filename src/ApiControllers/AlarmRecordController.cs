/*
 * Serves the alarm-history endpoints behind a JWT check. One builds the building and main-system
 * filter tree that the signed-in user's role may see. One reads alarm records from the alarmorion
 * tables for a time window, adds device names to them and decodes their messages. One turns that
 * same result into an .xlsx file saved under wwwroot/Excel. GetAllAlarmRecordExcel calls
 * GetAllAlarmRecord in-process and unwraps its OkObjectResult, so both share one filter, one path
 * parser and one message decoder. Results carry code 5000 as a 400 when jwtlife is false, 0000 on
 * success, and 9999 with a logged message on any exception, still as a 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Repository.FrontendRepository.Interface;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Inherits jwtlife, jwt_str, myUser, Logger, controllerName and actionName from
    /// MyBaseApiController, and every action here reads some of them.
    /// </summary>
    public class AlarmRecordController : MyBaseApiController<AlarmRecordController>
    {
        private readonly IFrontendRepository frontendRepository;

        public AlarmRecordController(IFrontendRepository frontendRepository)
        {
            this.frontendRepository = frontendRepository;
        }

        /// <summary>
        /// 查詢報警分區列表
        /// </summary>
        /// <param name="account">帳號</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/AlarmRecord/GetAlarmRecordFilterPanel")]
        public async Task<ActionResult<ApiResult<List<AlarmRecordPanel>>>> GetAlarmRecordFilterPanel(string account)
        {
            // Builds the building to main-system panel tree. The SQL keeps only building_menu rows
            // whose building and sub_system_guid match an auth_page (ShowView) granted to the
            // user's role, collapses them to one row per building and main system, and orders them
            // by building priority, then system priority.
            ApiResult<List<AlarmRecordPanel>> apiResult = new ApiResult<List<AlarmRecordPanel>>(jwt_str);

            // An expired or invalid token returns code 5000 as a 400 before any query runs.
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            try
            {
                string querySql = @"SELECT
                                            b.building_guid,
                                            b.full_name AS building_name,
                                            ms.main_system_guid,
                                            ms.full_name AS main_system_name
                                        FROM building_menu bm
                                        INNER JOIN (
                                            SELECT
                                               ap.building_guid, ap.ShowView
                                           FROM role_auth ra
                                           JOIN auth_page ap ON ra.AuthCode = ap.AuthCode
                                           JOIN userinfo u ON u.role_guid = ra.role_guid WHERE u.account = @Account
                                           AND ap.building_guid IS NOT NULL
                                        ) ap ON bm.building_guid = ap.building_guid AND bm.sub_system_guid = ap.ShowView
                                        LEFT JOIN building b ON bm.building_guid = b.building_guid
                                        LEFT JOIN main_system ms ON bm.main_system_guid = ms.main_system_guid
                                        GROUP BY bm.building_guid, bm.main_system_guid
                                        ORDER BY b.priority, ms.priority";

                // The Account parameter is bound to myUser.account from the base controller.
                var alarmRecordPanelRawData = await frontendRepository.GetAllAsync<AlarmRecordPanelRawData>(querySql, new
                {
                    Account = myUser.account
                });

                //組合出資料
                List<AlarmRecordPanel> alarmRecordPanel = new List<AlarmRecordPanel>();

                // GroupBy keeps groups in the order each building first appears, so the SQL
                // priority ordering carries into the panel list, and rows inside a group keep
                // their order. Example: rows (B1,M2), (B1,M1), (B2,M1) give B1 with [M2, M1], then
                // B2 with [M1].
                var panelGroup = alarmRecordPanelRawData.GroupBy(x => x.building_guid);

                foreach (var group in panelGroup)
                {

                    var panel = new AlarmRecordPanel();
                    panel.building_guid = group.Key;

                    // Every row of a group carries the same joined building name, and a group
                    // always has at least one row, so First() cannot fail.
                    panel.building_name = group.First().building_name;

                    panel.mainSystemPanels = new List<MainSystemPanel>();

                    // One MainSystemPanel per SQL row; the GROUP BY on building and main system
                    // means each main system appears at most once per building.
                    foreach (var item in group)
                    {
                        var mainSystemPanel = new MainSystemPanel();

                        mainSystemPanel.main_system_guid = item.main_system_guid;
                        mainSystemPanel.main_system_name = item.main_system_name;

                        panel.mainSystemPanels.Add(mainSystemPanel);
                    }

                    alarmRecordPanel.Add(panel);
                }

                apiResult.Code = "0000";
                apiResult.Data = alarmRecordPanel;
            }
            catch (Exception e)
            {
                // Any failure in the query or the grouping is reported as 9999 with a generic
                // message and still returned as 200; only the exception message is logged.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);

                return Ok(apiResult);
            }

            return Ok(apiResult);
        }

        /// <summary>
        /// 查詢告警紀錄
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/AlarmRecord/GetAllAlarmRecord")]
        public async Task<ActionResult<ApiResult<List<AlarmRecordFullInfo>>>> GetAllAlarmRecord(AlarmRecordFilter post)
        {
            // Reads alarm records with their source path, msgText facet value and class name. It
            // parses each path into a device number and point, keeps only records whose device
            // belongs to the requested building and main systems, and decodes the message text.
            ApiResult<List<AlarmRecordFullInfo>> apiResult = new ApiResult<List<AlarmRecordFullInfo>>(jwt_str);

            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            // record.timestamp and normalTime are epoch milliseconds, hence the /1000 before
            // from_unixtime; normal_timestamp is NULL while normalTime is 0. The WHERE clause
            // compares the formatted 'yyyy-mm-dd hh:mm:ss' text against @StartTimestamp and
            // @EndTimeStamp, inclusive at both ends, so those filter values need the same format.
            try
            {
                //複雜字串取得設備號碼、設備點位、單位號碼
                string querySql = @"SELECT 
                                temp_path.source AS alarm_path,
                                temp_msg.source_msg AS msgText,
                                from_unixtime(record.timestamp/1000,'%Y-%m-%d %H:%i:%s') alarm_timestamp,
                                record.priority,
                                CASE WHEN record.normalTime > 0 THEN from_unixtime(record.normalTime/1000,'%Y-%m-%d %H:%i:%s')
                                ELSE NULL
                                END AS normal_timestamp,
                                record.sourceState AS ackState,
                                class.alarmclass AS alarm_className,
                                record.userAccount
    
                            FROM alarmorion_orionalarmrecord record 
                            JOIN (
                                SELECT sourceorder.* ,temp_source.source
                                FROM alarmorion_orionalarmsourceorder sourceorder
                                JOIN alarmorion_orionalarmsource temp_source ON sourceorder.alarmSource = temp_source.id
                            ) temp_path ON record.id = temp_path.alarm
                            JOIN(
                                  SELECT 
                                      val.alarm,
                                      val.value AS source_msg
                                  FROM alarmorion_orionalarmfacetvalue val 
                                  JOIN alarmorion_orionalarmfacetname nam ON val.facetName = nam.id AND nam.facetName = 'msgText'
                            ) temp_msg ON record.id = temp_msg.alarm
                            JOIN alarmorion_orionalarmclass class ON record.alarmClass = class.id
                            WHERE from_unixtime(record.timestamp/1000,'%Y-%m-%d %H:%i:%s') BETWEEN @StartTimestamp AND @EndTimeStamp";
                // IsSolve 0 adds no condition, 1 keeps records with normalTime = 0 (not yet back
                // to normal), 2 keeps those with normalTime > 0, and any other value adds nothing.
                if (post.IsSolve != 0)
                {
                    if (post.IsSolve == 1)
                    {
                        querySql += " AND record.normalTime = 0";
                    }
                    else if (post.IsSolve == 2)
                    {
                        querySql += " AND record.normalTime > 0";
                    }
                }
                // IsAck works the same way on sourceState: 1 keeps sourceState = 1, 2 keeps
                // sourceState = 0, and other values add nothing. Only fixed fragments are
                // appended; user values stay in bound parameters.
                if (post.IsAck != 0)
                {
                    if (post.IsAck == 1)
                    {
                        querySql += " AND record.sourceState = 1";
                    }
                    else if (post.IsAck == 2)
                    {
                        querySql += " AND record.sourceState = 0";
                    }
                }

                // The whole filter object is the parameter source, so its StartTimestamp and
                // EndTimeStamp properties feed the BETWEEN.
                var alarmRecords = await frontendRepository.GetAllAsync<AlarmRecord>(querySql, post);

                //解析路徑
                foreach (var alarmRecord in alarmRecords)
                {
                    // alarm_path may hold several '|'-separated paths, and only the last one is
                    // used. Split on '/', the third-from-last segment is the device and the
                    // second-from-last is the point, each with '$3' removed. Example:
                    // 'p|a/b/D$3X1/P1/end' gives segments [a,b,D$3X1,P1,end], so the device is
                    // 'DX1' and the point is 'P1'. A path with fewer than three segments throws,
                    // and the outer catch turns the whole request into 9999.
                    var alarmPaths = alarmRecord.alarm_path.Split("|");
                    var alarmPath = alarmPaths[alarmPaths.Length - 1].Split("/");
                    var device = alarmPath[alarmPath.Length - 3];
                    var devicePoint = alarmPath[alarmPath.Length - 2];
                    alarmRecord.device_number = device.Replace("$3", "");
                    alarmRecord.device_point = devicePoint.Replace("$3", "");
                }

                //查設備號碼
                var deviceSql = @"SELECT * 
                                    FROM device d 
                                    WHERE d.deleted = 0 
                                        AND d.building_guid = @building_guid
                                        AND d.main_system_guid IN @main_system_guids";

                // Loads the non-deleted devices of post.building_guid whose main_system_guid is in
                // post.main_system_guids. This set decides which alarm records survive the match
                // below.
                var devices = await frontendRepository.GetAllAsync<Device>(deviceSql, post);

                List<AlarmRecordFullInfo> alarmRecordFullInfos = new List<AlarmRecordFullInfo>();

                foreach (var alarmRecord in alarmRecords)
                {
                    // Records whose parsed device number has no device in the set are dropped from
                    // the response. If device numbers repeat, the first device returned supplies
                    // the name.
                    var device = devices.Where(x => x.device_number == alarmRecord.device_number).FirstOrDefault();

                    if (device != null)
                    {
                        // The message is decoded from escaped code points. 's:' is removed and '$'
                        // becomes '\'. Then backslashes are removed, the text is split on 'u', and
                        // each piece after the first is parsed as hex into one char. Example:
                        // 's:$u0041$u0042' becomes 'u0041u0042', which splits to ['', '0041',
                        // '0042'] and decodes to 'AB'.
                        var unicodeString = alarmRecord.msgText.Replace("s:", "").Replace("$", "\\");

                        byte[] utf8 = Encoding.Default.GetBytes(unicodeString);

                        string chChineseWords = string.Empty;

                        var uncicodes = unicodeString.Replace("\\", "").Split('u');

                        try
                        {
                            // Index 0 is skipped because it holds whatever precedes the first 'u'
                            // (empty for a fully escaped message). Text before the first 'u' is
                            // therefore not kept, and a message with no 'u' decodes to an empty
                            // string.
                            for (int i = 1; i < uncicodes.Length; i++)
                            {
                                chChineseWords += (char)Int32.Parse(uncicodes[i], System.Globalization.NumberStyles.HexNumber);
                            }
                        }
                        catch (FormatException)
                        {
                            // If any piece is not valid hex, such as ordinary text containing a
                            // 'u', the original undecoded msgText is kept.
                            chChineseWords = alarmRecord.msgText;
                        }

                        alarmRecord.msgText = chChineseWords;

                        AlarmRecordFullInfo alarmRecordFullInfo = new AlarmRecordFullInfo();
                        alarmRecordFullInfo.device_number = alarmRecord.device_number;
                        alarmRecordFullInfo.device_name = device.full_name;
                        alarmRecordFullInfo.device_point = alarmRecord.device_point;
                        alarmRecordFullInfo.priority = alarmRecord.priority;
                        alarmRecordFullInfo.msgText = alarmRecord.msgText;
                        alarmRecordFullInfo.alarm_timestamp = alarmRecord.alarm_timestamp;
                        alarmRecordFullInfo.normal_timestamp = alarmRecord.normal_timestamp;
                        alarmRecordFullInfo.ackState = alarmRecord.ackState;
                        // ackText follows sourceState: 1 gives 'unack' and anything else gives
                        // 'ack', the same mapping the IsAck filter uses where 1 selects
                        // sourceState = 1.
                        alarmRecordFullInfo.ackText = alarmRecord.ackState == 1 ? "unack" : "ack";
                        alarmRecordFullInfo.alarm_className = alarmRecord.alarm_className;
                        alarmRecordFullInfo.userAccount = alarmRecord.userAccount;
                        alarmRecordFullInfos.Add(alarmRecordFullInfo);
                    }
                }

                apiResult.Data = alarmRecordFullInfos;
                apiResult.Code = "0000";
            }
            catch (Exception e)
            {
                // Failures in either query, the path parsing or the decoding end here with Data
                // left null. The 9999 result is still wrapped in Ok, which the Excel export relies
                // on when it casts to OkObjectResult.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return Ok(apiResult);
        }

        /// <summary>
        /// 查詢設備列表 Excel 檔
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/AlarmRecord/GetAllAlarmRecordExcel")]
        public ActionResult<ApiResult<string>> GetAllAlarmRecordExcel(AlarmRecordFilter post)
        {
            // Builds an .xlsx of the records GetAllAlarmRecord returns for the same filter. It
            // writes the file to wwwroot/Excel under a time-stamped name and returns that relative
            // path in Data, not the file bytes.
            ApiResult<string> apiResult = new ApiResult<string>(null);


            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            //1.建立Excel文件物件
            XSSFWorkbook workbook = new XSSFWorkbook();

            //2.準備Excel輸出所需的Stream物件
            NpoiMemoryStream ms = new NpoiMemoryStream();
            // The stream is flushed and rewound after workbook.Write, so AllowClose is set to
            // false before the write.
            ms.AllowClose = false;

            // Fonts and cell styles are created once on the workbook and shared by cells. Header
            // cells use headerStyle (centred, thin borders) and data cells use contentStyle
            // (centred, no border).
            IFont contentFont = workbook.CreateFont();
            contentFont.FontName = "新細明體";
            contentFont.FontHeightInPoints = 12;

            ICellStyle contentStyle = workbook.CreateCellStyle();
            contentStyle.SetFont(contentFont);
            contentStyle.Alignment = HorizontalAlignment.Center; // 水平置中
            contentStyle.VerticalAlignment = VerticalAlignment.Center; //垂直置中


            IFont contentFont1 = workbook.CreateFont();
            contentFont1.FontName = "Times New Roman";
            contentFont1.FontHeightInPoints = 12;

            #region 全欄置中
            //全欄一致(新細明體)
            IFont headerFont = workbook.CreateFont();
            headerFont.FontName = "新細明體";
            headerFont.FontHeightInPoints = 18;
            headerFont.IsBold = true;

            ICellStyle all = workbook.CreateCellStyle();
            all.SetFont(headerFont);
            all.Alignment = HorizontalAlignment.Center; // 水平置中
            all.VerticalAlignment = VerticalAlignment.Center; //垂直置中
            #endregion

            #region 內容置左
            ICellStyle contentLeftStyle = workbook.CreateCellStyle();
            contentLeftStyle.SetFont(contentFont);
            contentLeftStyle.Alignment = HorizontalAlignment.Left; // 水平置左
            contentLeftStyle.VerticalAlignment = VerticalAlignment.Center; //垂直置中
            #endregion

            #region 置中 
            ICellStyle headerStyle = workbook.CreateCellStyle();
            headerStyle.SetFont(contentFont);
            headerStyle.Alignment = HorizontalAlignment.Center; // 水平置中
            headerStyle.VerticalAlignment = VerticalAlignment.Center; //垂直置中
            headerStyle.BorderTop = BorderStyle.Thin;
            headerStyle.BorderBottom = BorderStyle.Thin;
            headerStyle.BorderRight = BorderStyle.Thin;
            headerStyle.BorderLeft = BorderStyle.Thin;
            #endregion

            #region 置左
            ICellStyle contentStyleleft = workbook.CreateCellStyle();
            contentStyleleft.SetFont(contentFont1);
            contentStyleleft.Alignment = HorizontalAlignment.Left; // 水平置左
            contentStyleleft.VerticalAlignment = VerticalAlignment.Center; //垂直置中
            contentStyleleft.BorderTop = BorderStyle.Thin;
            contentStyleleft.BorderBottom = BorderStyle.Thin;
            contentStyleleft.BorderRight = BorderStyle.Thin;
            contentStyleleft.BorderLeft = BorderStyle.Thin;
            contentStyleleft.WrapText = true; //自動換行
            #endregion

            try
            {
                // Runs the query action in-process and blocks on its task. On 9999 Data is null,
                // so the foreach below throws and this method reports its own 9999.
                var alarmRecordFilterPanel = GetAllAlarmRecord(post);
                OkObjectResult contentData = alarmRecordFilterPanel.Result.Result as OkObjectResult; //轉型 OkObjectResult //前台畫面用的Excel
                ApiResult<List<AlarmRecordFullInfo>> apiResults = (ApiResult<List<AlarmRecordFullInfo>>)contentData.Value;
                //3.新增SheetName與Sheet分頁
                ISheet sheet = workbook.CreateSheet("告警紀錄");
                int rowIndex = 0;

                IRow rowSheet = sheet.CreateRow(rowIndex);

                // Widths are in 1/256 of a character, so 30 * 320 = 9600 is about 37.5 characters
                // and 12 * 320 = 3840 is 15. The ten widths line up with the ten header cells.
                sheet.SetColumnWidth(0, 30 * 320);
                sheet.SetColumnWidth(1, 12 * 320);
                sheet.SetColumnWidth(2, 12 * 320);
                sheet.SetColumnWidth(3, 12 * 320);
                sheet.SetColumnWidth(4, 18 * 320);
                sheet.SetColumnWidth(5, 24 * 320);
                sheet.SetColumnWidth(6, 24 * 320);
                sheet.SetColumnWidth(7, 12 * 320);
                sheet.SetColumnWidth(8, 18 * 320);
                sheet.SetColumnWidth(9, 18 * 320);

                #region Excel標題
                // Row 0 holds ten headers whose column order matches the fields written by the
                // content loop, from device_number in column 0 to userAccount in column 9.
                ICell cell = rowSheet.CreateCell(0); //第一欄
                cell.SetCellValue("設備編號");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(1); //第二欄
                cell.SetCellValue("設備名稱");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(2); //第三欄
                cell.SetCellValue("設備點位");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(3); //第四欄
                cell.SetCellValue("告警層級");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(4); //第五欄
                cell.SetCellValue("訊息");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(5); //第六欄
                cell.SetCellValue("發報時間");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(6); //第七欄
                cell.SetCellValue("賦歸時間");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(7); //第八欄
                cell.SetCellValue("確認狀態");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(8); //第九欄
                cell.SetCellValue("報警類別");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                cell = rowSheet.CreateCell(9); //第十欄
                cell.SetCellValue("確認者");  //填入內容
                cell.CellStyle = headerStyle; //指定塞入的Cell格式

                #endregion

                #region Excel內容
                // One row per record, starting at row 1; an empty result gives a sheet with only
                // the header row.
                foreach (var content in apiResults.Data)
                {
                    rowIndex++;
                    rowSheet = sheet.CreateRow(rowIndex);

                    cell = rowSheet.CreateCell(0); //第一欄
                    cell.SetCellValue(content.device_number);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(1); //第二欄
                    cell.SetCellValue(content.device_name);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(2); //第三欄
                    cell.SetCellValue(content.device_point);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(3); //第四欄
                    cell.SetCellValue(content.priority);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(4); //第五欄
                    cell.SetCellValue(content.msgText);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(5); //第六欄
                    cell.SetCellValue(content.alarm_timestamp);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(6); //第七欄
                    cell.SetCellValue(content.normal_timestamp);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(7); //第八欄
                    cell.SetCellValue(content.ackText);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(8); //第九欄
                    cell.SetCellValue(content.alarm_className);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式

                    cell = rowSheet.CreateCell(9); //第十欄
                    cell.SetCellValue(content.userAccount);  //填入內容
                    cell.CellStyle = contentStyle; //指定塞入的Cell格式
                }
                #endregion

                // The workbook is serialised into the memory stream here and written again to the
                // disk file below.
                workbook.Write(ms);
                ms.Flush();
                ms.Seek(0, System.IO.SeekOrigin.Begin);


                #region 存excel

                // wwwroot and wwwroot/Excel are resolved against the process's current directory
                // and created when missing.
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot")))//检查文件夹是否存在，如果不存在新建文件夹
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot"));
                }

                if (!System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "Excel")))//检查文件夹是否存在，如果不存在新建文件夹
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "Excel"));
                }

                // The 'yyyy/MM/dd HH:mm:ss' text becomes 'yyyyMMdd_HHmmss' by stripping '/' and
                // ':' and turning the space into '_'. Two exports in the same second get the same
                // name, and FileMode.Create overwrites the earlier file.
                var day = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                day = day.Replace("/", "").Replace(" ", "_").Replace(":", "");
                string serverFilename = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "Excel", "告警紀錄_" + day + ".xlsx");
                System.IO.FileStream serverFileStream = new System.IO.FileStream(serverFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                workbook.Write(serverFileStream);
                serverFileStream.Close();

                // Data is the path relative to wwwroot, such as Excel/告警紀錄_yyyyMMdd_HHmmss.xlsx,
                // joined with the platform's separator.
                apiResult.Data = System.IO.Path.Combine("Excel", "告警紀錄_" + day + ".xlsx");
                #endregion
                apiResult.Code = "0000";
            }
            catch (Exception e)
            {
                // Failures in the workbook build, the cast or the file I/O all end here as 9999,
                // still with a 200 status.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            return Ok(apiResult);
        }
    }
}
