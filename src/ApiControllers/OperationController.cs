/*
 * Serves the operation pages of the web API. It provides lookup lists that narrow step by step:
 * main system to sub system, and area to building to floor to device. It also handles creating,
 * editing and soft-deleting vendors and maintenance or repair records with file attachments, and
 * builds an Excel export of vendors or records. Every database call goes through the one backend
 * repository. Uploads are written under wwwroot/upload/operation with GUID names, and the export
 * later reads image attachments back from that same folder to embed thumbnails. Results come back
 * in an ApiResult whose Code is "0000" on success and "9999" with a generic message when the try
 * block throws, and the list and read actions filter on deleted = 0.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Repository.BackendRepository.Interface;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using FrontendWebApi.Models;
using Repository.BaseRepository.Interface;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.Util;
using System.Transactions;
using System.Text.Json;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// Holds the repository and the upload folder path, both set once in the constructor and shared
    /// by every action. It also uses main_system_type, sub_system_type, myUser, Logger,
    /// controllerName and actionName, which are not declared in this class and are reached through
    /// the base controller.
    /// </summary>
    public class OperationController : MyBaseApiController<OperationController>
    {
        /// <summary>
        /// All queries, inserts, updates and soft deletes in this controller go through this single
        /// repository instance.
        /// </summary>
        private readonly Repository.BackendRepository.Interface.IBackendRepository backendRepository;
        /// <summary>
        /// Absolute folder for saved attachments. SavOpeRecord writes uploads into it and
        /// OpeExportExcel opens images from it by their saved names, so both depend on this one
        /// value staying the same.
        /// </summary>
        private string operationFileSaveAsPath = "";
        /// <summary>
        /// Only attachments whose extension is in this list, compared without regard to case, are
        /// embedded as thumbnails in the export. For example, "a.PNG" passes and "a.pdf" is
        /// skipped.
        /// </summary>
        private static readonly string[] imageFileExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        public OperationController(IBackendRepository backendRepository)
        {
            this.backendRepository = backendRepository;
            // The path is built from the process working directory, not from the web root setting,
            // so it follows whatever directory the app was started in.
            operationFileSaveAsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "upload", "operation");
        }

        /// <summary>
        /// Returns every live main system entry from the variable table, sorted by system_priority
        /// and then newest first. The system_value of each entry is what the client later posts to
        /// SubSysList as main_system_tag.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<Variable>>> MaiSysList()
        {
            ApiResult<List<Variable>> apiResult = new ApiResult<List<Variable>>();
            List<Variable> variable = new List<Variable>();
            try
            {
                string queryString = @"SELECT *
                                    FROM variable 
                                    WHERE system_type = @main_system_type AND deleted = 0
                                    ORDER BY system_priority, created_at desc";
                // Only main_system_type is bound. A query that finds no rows still ends with Code
                // "0000".
                variable = await backendRepository.GetAllAsync<Variable>(queryString, new { main_system_type  });
                apiResult.Code = "0000";
                apiResult.Data = variable;
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed connection or bad SQL, leaves Data unset and
                // returns "9999". Only the exception message is logged, prefixed with controller
                // and action names.
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Returns the sub system entries whose parent is a live main system entry whose
        /// system_value is in the posted main_system_tag list.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<Variable>>> SubSysList([FromBody] Find_Sub_List fsl)
        {
            ApiResult<List<Variable>> apiResult = new ApiResult<List<Variable>>();
            List<Variable> variable = new List<Variable>();
            try
            {
                // v2 is the child row and v1 its parent through system_parent_id. The parent must
                // be of the main type and not deleted, and the child must be of the sub type.
                // Example: posting main_system_tag ["X"] returns the live sub entries under the
                // main entry whose system_value is X.
                string queryString = @"SELECT v2.*
                                    FROM variable v2
                                    JOIN variable v1 ON v2.system_parent_id = v1.id AND v1.system_type = @main_system_type AND v1.deleted = 0
                                    WHERE v2.system_type = @sub_system_type AND v2.deleted = 0 AND v1.system_value in @main_system_tag
                                    ORDER BY v2.system_priority, v2.created_at desc";
                // main_system_tag is passed as a collection and bound to the IN clause. The type
                // names come from the controller, not from the request.
                variable = await backendRepository.GetAllAsync<Variable>(queryString, new { main_system_type, sub_system_type, fsl.main_system_tag });
                apiResult.Code = "0000";
                apiResult.Data = variable;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Lists areas from variable rows of type 'area'. system_value and system_key are aliased
        /// onto BuildingList's device_area_tag and area_name, so one model carries area, building
        /// and floor lists.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<BuildingList>>> AreaList()
        {
            ApiResult<List<BuildingList>> apiResult = new ApiResult<List<BuildingList>>();
            List<BuildingList> area = new List<BuildingList>();
            try
            {
                string queryString = @"select system_value as device_area_tag, system_key as area_name from variable where system_type = 'area' and deleted = 0";
                area = await backendRepository.GetAllAsync<BuildingList>(queryString);
                apiResult.Code = "0000";
                apiResult.Data = area;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Takes the area tag chosen from AreaList and returns the buildings in that area as
        /// device_building_tag and building_name.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<BuildingList>>> BuiList([FromBody] BuildingList b)
        {
            ApiResult<List<BuildingList>> apiResult = new ApiResult<List<BuildingList>>();
            List<BuildingList> building = new List<BuildingList>();
            try
            {
                // GROUP BY on full_name and building_tag collapses repeated pairs, so each
                // building appears once even if the table holds several matching rows.
                string queryString = @"select building_tag as device_building_tag, b.full_name as building_name
                                   from building b 
                                   where deleted = 0 and area_tag = @device_area_tag
                                   group by b.full_name, building_tag";
                building = await backendRepository.GetAllAsync<BuildingList>(queryString, new { b.device_area_tag });
                apiResult.Code = "0000";
                apiResult.Data = building;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Takes the building tag chosen from BuiList and returns its floor names. The floor's
        /// full_name is returned as device_floor_tag, and that value is what device rows store as
        /// their floor tag.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<BuildingList>>> FloList([FromBody] BuildingList b)
        {
            ApiResult<List<BuildingList>> apiResult = new ApiResult<List<BuildingList>>();
            List<BuildingList> floor = new List<BuildingList>();
            try
            {
                // Grouping by full_name returns each floor name once.
                string queryString = @"select full_name as device_floor_tag
                                   from floor
                                   where deleted = 0 and building_tag = @device_building_tag
                                   group by full_name";
                floor = await backendRepository.GetAllAsync<BuildingList>(queryString, new { b.device_building_tag });
                apiResult.Code = "0000";
                apiResult.Data = floor;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Closes the cascade: returns live devices in one area and building whose device_name_tag
        /// is in the posted sub system tag list.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<Device>>> DevList([FromBody] BuildingList bl)
        {

            ApiResult<List<Device>> apiResult = new ApiResult<List<Device>>();
            List<Device> Device = new List<Device>();
            try
            {
                // device_name joins the floor tag, a space and full_name. For example, floor 1F
                // and full_name Pump give "1F Pump". The separate tag fields are returned
                // alongside it.
                string queryString = @"select device_number, concat(device_floor_tag, ' ', full_name) as device_name, full_name, device_floor_tag, device_system_tag, device_name_tag
                                   from device where deleted = 0 and device_area_tag = @device_area_tag and device_building_tag = @device_building_tag and device_name_tag in @list_sub_system_tag  ";
                Device = await  backendRepository.GetAllAsync<Device>(queryString, new { bl.device_building_tag, bl.device_area_tag, bl.list_sub_system_tag });
                apiResult.Code = "0000";
                apiResult.Data = Device;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Writes one .xlsx file to disk and returns its path relative to the excel folder. A null
        /// work_type exports vendors, 1 exports maintenance records and 2 exports repair records.
        /// Other values are refused before any file is opened. Record exports embed a thumbnail for
        /// each image attachment in the file column of that record's row.
        /// </summary>
        [HttpPost]
        public ActionResult<ApiResult<string>> OpeExportExcel([FromBody] ExportExcel ee)
        {
            ApiResult<string> apiResult = new ApiResult<string>();
            // Date part of the file name: empty when there is no start date, "_start" when only a
            // start is given, and "_start_end" when both are given, each as yyyy-MM-dd. An end
            // date with no start adds nothing to the name, but it still filters through
            // strdatewhere.
            string strdate = ee.startdate == null ? "" : ee.enddate == null ? "_" + ee.startdate.Value.ToString("yyyy-MM-dd") : "_" + ee.startdate.Value.ToString("yyyy-MM-dd") + "_" + ee.enddate.Value.ToString("yyyy-MM-dd");
            // Base name by type: 廠商資料 for null, 保養記錄 for 1, 維修 for 2. Type 1 with no dates gives
            // 保養記錄.xlsx. Any other type gives a null base, which concatenates as empty, but such
            // requests are refused just below.
            string excelname = (ee.work_type == null ? "廠商資料" : ee.work_type == 1 ? "保養記錄" : ee.work_type == 2 ? "維修" : null) + strdate + ".xlsx";
            // Added only when at least one date is given. IFNULL replaces a missing bound with the
            // row's own created_at, so that side compares the column to itself and always holds,
            // leaving only the given side to filter. Only the two record queries append this; the
            // vendor query ignores the dates.
            string strdatewhere = ee.startdate == null && ee.enddate == null ? "" : " and (opr.created_at >= ifnull(@startdate, opr.created_at) AND opr.created_at <= ifnull(@enddate, opr.created_at))";
            
            // With a nullable work_type, a null makes both comparisons false, so null passes here
            // and reaches the vendor branch. Values such as 0 or 3 return "0001" and no file is
            // created.
            if (ee.work_type > 2 || ee.work_type < 1)
            {
                apiResult.Code = "0001";
                apiResult.Msg = "沒有資料匯入";
                return apiResult;
            }

            // Exports go to wwwroot/excel/operation under the working directory. The folder is
            // created on first use.
            string path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "excel", "operation");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            try
            {
                // FileMode.Create replaces any earlier export with the same name, so repeating an
                // export with the same type and dates overwrites one file.
                using (FileStream fs = new FileStream(Path.Combine(path, excelname), FileMode.Create, FileAccess.Write))
                {
                    // rownum is the sheet row where the current record's thumbnails are anchored.
                    // It starts at 1 because row 0 holds the header, and it goes up once per
                    // record when the file column is reached.
                    int rownum = 1;
                    // Fonts and cell styles belong to the workbook, so they are created once here
                    // and the same style objects are assigned to many cells.
                    XSSFWorkbook workbook = new XSSFWorkbook();

                    IFont normalFont = workbook.CreateFont();
                    normalFont.FontName = "新細明體";
                    normalFont.FontHeightInPoints = 12;

                    ICellStyle normal = workbook.CreateCellStyle();
                    normal.SetFont(normalFont);
                    normal.Alignment = HorizontalAlignment.Left;
                    normal.VerticalAlignment = VerticalAlignment.Center;

                    IFont normalFont3 = workbook.CreateFont();
                    normalFont3.FontName = "Times New Roman";
                    normalFont3.FontHeightInPoints = 12;

                    IFont titleFont = workbook.CreateFont();
                    titleFont.FontName = "新細明體";
                    titleFont.FontHeightInPoints = 18;
                    titleFont.IsBold = true;

                    ICellStyle title = workbook.CreateCellStyle();
                    title.SetFont(titleFont);
                    title.Alignment = HorizontalAlignment.Left;
                    title.VerticalAlignment = VerticalAlignment.Center;

                    ICellStyle normalc = workbook.CreateCellStyle();
                    normalc.SetFont(normalFont);
                    normalc.Alignment = HorizontalAlignment.Center;
                    normalc.VerticalAlignment = VerticalAlignment.Center;

                    // Header cells get thin borders on all four sides. Data cells later use the
                    // borderless, left-aligned normal style.
                    ICellStyle normalHeader = workbook.CreateCellStyle();
                    normalHeader.SetFont(normalFont);
                    normalHeader.Alignment = HorizontalAlignment.Left;
                    normalHeader.VerticalAlignment = VerticalAlignment.Center;
                    normalHeader.BorderTop = BorderStyle.Thin;
                    normalHeader.BorderBottom = BorderStyle.Thin;
                    normalHeader.BorderRight = BorderStyle.Thin;
                    normalHeader.BorderLeft = BorderStyle.Thin;

                    ICellStyle normalData = workbook.CreateCellStyle();
                    normalData.SetFont(normalFont3);
                    normalData.Alignment = HorizontalAlignment.Center;
                    normalData.VerticalAlignment = VerticalAlignment.Center;
                    normalData.BorderTop = BorderStyle.Thin;
                    normalData.BorderBottom = BorderStyle.Thin;
                    normalData.BorderRight = BorderStyle.Thin;
                    normalData.BorderLeft = BorderStyle.Thin;
                    normalData.WrapText = true;

                    // For a null work_type, ToString on the nullable value gives an empty string,
                    // so this test selects the vendor export. Values 1 and 2 give "1" and "2" and
                    // fall through to the branches below.
                    if (string.IsNullOrEmpty(ee.work_type.ToString()))
                    {
                        // Each live vendor is joined to its category name. v1 matches the layer2
                        // tag to a main system entry, and v2 matches layer3 to a child of that
                        // entry. v2.system_key fills the vendor category column. The left joins
                        // keep vendors with unmatched tags, whose category is then empty.
                        string queryString = @"select ofi.*, v2.system_key
                                    from operation_firm ofi
                                    left join variable v1 on ofi.device_system_category_layer2 = v1.system_value and v1.system_type = @main_system_type and v1.deleted = 0
                                    left join variable v2 on v1.id = v2.system_parent_id and ofi.device_system_category_layer3 = v2.system_value and v2.system_type = @sub_system_type and v2.deleted = 0
                                        where ofi.deleted = 0";

                        ISheet sheet = workbook.CreateSheet("廠商資料");
                        // The query task starts here, and reading its Result below blocks this
                        // request thread until the rows arrive.
                        Task<List<Operation_Firm>> operation_firm = backendRepository.GetAllAsync<Operation_Firm>(queryString, new { main_system_type, sub_system_type });

                        int rowIndex = 0;
                        IRow row = sheet.CreateRow(rowIndex);
                        // Column width is counted in 1/256 of a character: 20 * 384 = 7680, about
                        // 30 characters for each of the eight columns.
                        sheet.SetColumnWidth(0, 20 * 384);
                        sheet.SetColumnWidth(1, 20 * 384);
                        sheet.SetColumnWidth(2, 20 * 384);
                        sheet.SetColumnWidth(3, 20 * 384);
                        sheet.SetColumnWidth(4, 20 * 384);
                        sheet.SetColumnWidth(5, 20 * 384);
                        sheet.SetColumnWidth(6, 20 * 384);
                        sheet.SetColumnWidth(7, 20 * 384);
                        ICell cell = row.CreateCell(0);
                        cell.SetCellValue("廠商類別");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(1);
                        cell.SetCellValue("廠商名稱");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(2);
                        cell.SetCellValue("聯絡人");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(3);
                        cell.SetCellValue("電話");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(4);
                        cell.SetCellValue("郵箱");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(5);
                        cell.SetCellValue("統一編號");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(6);
                        cell.SetCellValue("備注");
                        cell.CellStyle = normalHeader;
                        cell = row.CreateCell(7);
                        cell.SetCellValue("建立時間");
                        cell.CellStyle = normalHeader;
                        // The header row is written before this check, so a vendor export with no
                        // vendors still contains the column titles.
                        if (operation_firm.Result.Count > 0)
                        {
                            foreach (var op in operation_firm.Result)
                            {
                                rowIndex++;
                                row = sheet.CreateRow(rowIndex);
                                // Eight cells in the header's order: category, name, contact
                                // person, phone, email, tax id number, remark and created time.
                                // Each index matches one if.
                                for (int i = 0; i < 8; i++)
                                {
                                    cell = row.CreateCell(i);
                                    if (i == 0)
                                        cell.SetCellValue(op.system_key);
                                    if (i == 1)
                                        cell.SetCellValue(op.name);
                                    if (i == 2)
                                        cell.SetCellValue(op.contact_person);
                                    if (i == 3)
                                        cell.SetCellValue(op.phone);
                                    if (i == 4)
                                        cell.SetCellValue(op.email);
                                    if (i == 5)
                                        cell.SetCellValue(op.tax_id_number);
                                    if (i == 6)
                                        cell.SetCellValue(op.remark);
                                    if (i == 7)
                                        cell.SetCellValue(op.Created_at);
                                    cell.CellStyle = normal;
                                }
                            }
                        }
                    }
                    else if (ee.work_type == 1)
                    {
                        // Maintenance records (work_type 1) with a device name and the handler's
                        // name. The device join checks fix_do_code against device_number and also
                        // against tags cut out of it with SUBSTRING_INDEX: segment 1 is the area,
                        // segment 2 the building and segment 5 the floor. Example: for
                        // A_B_C_D_E_F, SUBSTRING_INDEX(x,'_',5) keeps A_B_C_D_E and the outer call
                        // with -1 keeps E, so the floor must be E.
                        string queryString = @"select opr.*, concat(d.device_floor_tag, ' ', d.device_last_name, ' ', d.device_serial_tag) as device_name, ui.full_name as user_full_name
                                       from operation_record opr
                                       left join device d on opr.fix_do_code = d.device_number and d.deleted = 0 and d.device_area_tag = SUBSTRING_INDEX(opr.fix_do_code, '_', 1)
			                                           and d.device_building_tag = SUBSTRING_INDEX(SUBSTRING_INDEX(opr.fix_do_code, '_', 2), '_', -1) and d.device_floor_tag = SUBSTRING_INDEX(SUBSTRING_INDEX(opr.fix_do_code, '_', 5), '_', -1)
			                                           and d.device_system_tag = opr.device_system_category_layer2 and d.device_name_tag = opr.device_system_category_layer3
                                       left join userinfo ui on opr.work_person_id = ui.userinfo_guid
                                       where opr.deleted = 0 and opr.work_type = 1" + strdatewhere + ";";

                        // Each call runs only one branch, so the workbook always holds a single
                        // sheet, and this branch reuses the vendor sheet name.
                        ISheet sheet = workbook.CreateSheet("廠商資料");
                        Task<List<Operation_Record>> operation_record = backendRepository.GetAllAsync<Operation_Record>(queryString, null, new { ee.startdate, ee.enddate }, "");
                        List<Operation_Record_File> operation_record_file = new List<Operation_Record_File>();
                        // Unlike the vendor branch, headers are written only inside this check.
                        // When no records match, the file holds one empty sheet.
                        if (operation_record.Result.Count > 0)
                        {
                            // Attachments are fetched with one extra query per record and stored
                            // in lorf. The file column below reads them to place pictures.
                            foreach (var item in operation_record.Result)
                            {
                                queryString = @"select * from operation_record_file where record_id = @record_id and deleted = 0";
                                operation_record_file = backendRepository.GetAllAsync<Operation_Record_File>(queryString, new { record_id = item.id }).Result;
                                item.lorf = operation_record_file;
                            }

                            int rowIndex = 0;
                            IRow row = sheet.CreateRow(rowIndex);
                            // Ten columns at about 30 characters each. The file column's width is
                            // reset later for each record that has attachments.
                            sheet.SetColumnWidth(0, 20 * 384);
                            sheet.SetColumnWidth(1, 20 * 384);
                            sheet.SetColumnWidth(2, 20 * 384);
                            sheet.SetColumnWidth(3, 20 * 384);
                            sheet.SetColumnWidth(4, 20 * 384);
                            sheet.SetColumnWidth(5, 20 * 384);
                            sheet.SetColumnWidth(6, 20 * 384);
                            sheet.SetColumnWidth(7, 20 * 384);
                            sheet.SetColumnWidth(8, 20 * 384);
                            sheet.SetColumnWidth(9, 20 * 384);
                            ICell cell = row.CreateCell(0);
                            cell.SetCellValue("項目");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(1);
                            cell.SetCellValue("位置");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(2);
                            cell.SetCellValue("表單號");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(3);
                            cell.SetCellValue("設備名稱");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(4);
                            cell.SetCellValue("狀態");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(5);
                            cell.SetCellValue("處理人員");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(6);
                            cell.SetCellValue("預計施工時間");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(7);
                            cell.SetCellValue("檔案上傳");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(8);
                            cell.SetCellValue("完成時間");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(9);
                            cell.SetCellValue("建立時間");
                            cell.CellStyle = normalHeader;
                            foreach (var op in operation_record.Result)
                            {
                                rowIndex++;
                                row = sheet.CreateRow(rowIndex);
                                // Ten cells per record in the header's order. Column 7 carries
                                // pictures drawn over the cell and no text.
                                for (int i = 0; i < 10; i++)
                                {
                                    cell = row.CreateCell(i);
                                    if (i == 0)
                                        cell.SetCellValue(op.work_type_name);
                                    if (i == 1)
                                        cell.SetCellValue(op.location);
                                    if (i == 2)
                                        cell.SetCellValue(op.formId);
                                    if (i == 3)
                                        cell.SetCellValue(op.device_name);
                                    if (i == 4)
                                        cell.SetCellValue(op.status_name);
                                    if (i == 5)
                                        cell.SetCellValue(op.user_full_name);
                                    // Planned start time is written as yyyy/MM/dd HH:mm:ss text,
                                    // or as an empty value when it is null.
                                    if (i == 6)
                                        cell.SetCellValue(op.start_time == null ? null : ((DateTime)op.start_time).ToString("yyyy/MM/dd HH:mm:ss"));
                                    if (i == 7)
                                    {
                                        // Collects every attachment name, images or not. The list
                                        // is null when the record has none, which skips the
                                        // picture block, though rownum still advances below.
                                        List<string> fileList = op.lorf.Count > 0 ? op.lorf.Select(x => x.save_file_name).ToList() : null;
                                        if(fileList != null) {
                                            // picx and picy are pixel offsets inside the anchor
                                            // cell. Each embedded picture moves picx 105 to the
                                            // right, giving 10, 115 and 220 for three pictures, so
                                            // 100-pixel thumbnails sit side by side with 5 pixels
                                            // between them.
                                            int picy = 10;
                                            int picx = 10;
                                            // Width counts 16 characters per attachment in 1/256
                                            // units. Three files give 16 * 3 * 256 = 12288.
                                            // Non-image files count toward this width even though
                                            // they are not drawn.
                                            sheet.SetColumnWidth(i, 16 * fileList.Count * 256);
                                            foreach (var file in fileList)
                                            {                                                
                                                if (!imageFileExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                                                string pictureType = "JPEG"; // 縮圖一律存成 JPEG (見下方 pPicture.Save)
                                                // Opens the stored upload by its saved GUID name in
                                                // the shared upload folder. The using declarations
                                                // release the image, thumbnail and stream at the end
                                                // of each loop pass.
                                                string imgPath = Path.Combine(operationFileSaveAsPath, file);
                                                using System.Drawing.Image img = System.Drawing.Image.FromFile(imgPath);
                                                // The height-to-width ratio keeps the aspect ratio
                                                // when the width is fixed at 100 pixels. A 400 x 300
                                                // image gives 0.75 and a 75-pixel-high thumbnail.
                                                // decimal.ToInt32 truncates, so a ratio of 0.3333
                                                // gives 33.
                                                decimal perslow = (decimal)img.Height / (decimal)img.Width;
                                                int newWidth = 100;
                                                int newHeight = decimal.ToInt32(perslow * newWidth);
                                                using System.Drawing.Image pPicture = img.GetThumbnailImage(newWidth, newHeight, () => false, IntPtr.Zero);
                                                
                                                using MemoryStream PicturememoryStream = new MemoryStream();
                                                // Only the re-encoded thumbnail bytes are embedded,
                                                // never the original file. That keeps the workbook
                                                // small when uploads are large.
                                                pPicture.Save(PicturememoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);

                                                int pictureIdx = 0;
                                                // The drawing is fetched for each picture. The cast
                                                // holds because this method always builds an
                                                // XSSFWorkbook.
                                                XSSFDrawing patriarch = (XSSFDrawing)sheet.CreateDrawingPatriarch();
                                                // The picture format number is found by parsing the
                                                // enum name given above. The embedding block runs
                                                // only when that number is not zero.
                                                pictureIdx = Convert.ToInt32(Enum.Parse(typeof(PictureType), pictureType));

                                                if (pictureIdx != 0)
                                                {
                                                    int pictureIndex = workbook.AddPicture(PicturememoryStream.ToArray(), pictureIdx);
                                                    // The anchor's start cell is column i at row rownum,
                                                    // offset by picx and picy pixels converted to EMUs.
                                                    // The end cell is left at 0, and Resize below sets
                                                    // the picture to its own natural size.
                                                    var anchor = new XSSFClientAnchor(XSSFShape.EMU_PER_PIXEL * picx, XSSFShape.EMU_PER_PIXEL * picy, 0, 0, i, rownum, 0, 0);
                                                    // DontMoveAndResize keeps each thumbnail fixed in
                                                    // place and size when rows or columns are later
                                                    // resized in Excel.
                                                    anchor.AnchorType = AnchorType.DontMoveAndResize;
                                                    XSSFPicture picture = (XSSFPicture)patriarch.CreatePicture(anchor, pictureIndex);
                                                    System.Drawing.Size prefSize = picture.GetImageDimension();
                                                    // The row height is set from the picture's
                                                    // dimension, applied as points. With several
                                                    // pictures, each one sets it again and the last one
                                                    // drawn decides the height.
                                                    row.HeightInPoints = prefSize.Height;
                                                    picture.Resize();

                                                    picx += 105;
                                                }
                                            }
                                        }

                                        // Column 7 is visited exactly once per record, so this
                                        // increment keeps rownum equal to the next data row,
                                        // whether or not pictures were drawn.
                                        rownum++;
                                    }
                                    if (i == 8)
                                        cell.SetCellValue(op.finish_time == null ? null : ((DateTime)op.finish_time).ToString("yyyy/MM/dd HH:mm:ss"));
                                    if (i == 9)
                                        cell.SetCellValue(op.Created_at);
                                    // Applied after the index checks, so every data cell,
                                    // including the empty picture cell, gets the plain
                                    // left-aligned style.
                                    cell.CellStyle = normal;
                                }
                            }
                        }
                    }
                    else if (ee.work_type == 2)
                    {
                        // Repair records (work_type 2) use the same device and handler joins and
                        // the same fix_do_code segment matching as the maintenance branch.
                        string queryString = @"select opr.*, concat(d.device_floor_tag, ' ', d.device_last_name, ' ', d.device_serial_tag) as device_name, ui.full_name as user_full_name
                                       from operation_record opr
                                       left join device d on opr.fix_do_code = d.device_number and d.deleted = 0 and d.device_area_tag = SUBSTRING_INDEX(opr.fix_do_code, '_', 1)
			                                        and d.device_building_tag = SUBSTRING_INDEX(SUBSTRING_INDEX(opr.fix_do_code, '_', 2), '_', -1) and d.device_floor_tag = SUBSTRING_INDEX(SUBSTRING_INDEX(opr.fix_do_code, '_', 5), '_', -1)
			                                        and d.device_system_tag = opr.device_system_category_layer2 and d.device_name_tag = opr.device_system_category_layer3
                                       left join userinfo ui on opr.work_person_id = ui.userinfo_guid
                                       where opr.deleted = 0 and opr.work_type = 2" + strdatewhere;

                        ISheet sheet = workbook.CreateSheet("廠商資料");
                        // startdate and enddate are bound by name to the @startdate and @enddate
                        // placeholders that strdatewhere may add.
                        Task<List<Operation_Record>> operation_record = backendRepository.GetAllAsync<Operation_Record>(queryString, new { ee.startdate, ee.enddate });
                        List<Operation_Record_File> operation_record_file = new List<Operation_Record_File>();
                        if (operation_record.Result.Count > 0)
                        {
                            foreach (var item in operation_record.Result)
                            {
                                queryString = @"select * from operation_record_file where record_id = @record_id and deleted = 0";
                                operation_record_file = backendRepository.GetAllAsync<Operation_Record_File>(queryString, new { record_id = item.id }).Result;
                                item.lorf = operation_record_file;
                            }

                            int rowIndex = 0;
                            IRow row = sheet.CreateRow(rowIndex);
                            sheet.SetColumnWidth(0, 20 * 384);
                            sheet.SetColumnWidth(1, 20 * 384);
                            sheet.SetColumnWidth(2, 20 * 384);
                            sheet.SetColumnWidth(3, 20 * 384);
                            sheet.SetColumnWidth(4, 20 * 384);
                            sheet.SetColumnWidth(5, 20 * 384);
                            sheet.SetColumnWidth(6, 20 * 384);
                            sheet.SetColumnWidth(7, 20 * 384);
                            sheet.SetColumnWidth(8, 20 * 384);
                            sheet.SetColumnWidth(9, 20 * 384);
                            sheet.SetColumnWidth(10, 20 * 384);
                            ICell cell = row.CreateCell(0);
                            cell.SetCellValue("項目");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(1);
                            cell.SetCellValue("位置");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(2);
                            cell.SetCellValue("異常代號");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(3);
                            cell.SetCellValue("表單號");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(4);
                            cell.SetCellValue("設備名稱");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(5);
                            cell.SetCellValue("狀態");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(6);
                            cell.SetCellValue("處理人員");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(7);
                            cell.SetCellValue("預計施工時間");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(8);
                            cell.SetCellValue("檔案上傳");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(9);
                            cell.SetCellValue("完成時間");
                            cell.CellStyle = normalHeader;
                            cell = row.CreateCell(10);
                            cell.SetCellValue("建立時間");
                            cell.CellStyle = normalHeader;
                            foreach (var op in operation_record.Result)
                            {
                                rowIndex++;
                                row = sheet.CreateRow(rowIndex);
                                // Eleven cells per record. The repair layout adds the error code
                                // in column 2, which shifts the file column to 8 and the later
                                // columns by one.
                                for (int i = 0; i < 11; i++)
                                {
                                    cell = row.CreateCell(i);
                                    if (i == 0)
                                        cell.SetCellValue(op.work_type_name);
                                    if (i == 1)
                                        cell.SetCellValue(op.location);
                                    if (i == 2)
                                    {
                                        cell.SetCellValue(op.error_code);
                                        // AutoSizeColumn runs after every row, refitting column 2
                                        // to the longest error code written so far.
                                        sheet.AutoSizeColumn(i);
                                    }
                                    if (i == 3)
                                        cell.SetCellValue(op.formId);
                                    if (i == 4)
                                        cell.SetCellValue(op.device_name);
                                    if (i == 5)
                                        cell.SetCellValue(op.status_name);
                                    if (i == 6)
                                        cell.SetCellValue(op.user_full_name);
                                    if (i == 7)
                                        cell.SetCellValue(op.start_time == null ? null : ((DateTime)op.start_time).ToString("yyyy/MM/dd HH:mm:ss"));
                                    if (i == 8)
                                    {
                                        // Same thumbnail layout as the maintenance branch:
                                        // 100-pixel-wide images placed 105 pixels apart, with the
                                        // column sized at 16 characters per attachment.
                                        List<string> fileList = op.lorf.Count > 0 ? op.lorf.Select(x => x.save_file_name).ToList() : null;
                                        if (fileList != null)
                                        {
                                            int picy = 10;
                                            int picx = 10;
                                            sheet.SetColumnWidth(i, 16 * fileList.Count * 256);
                                            foreach (var file in fileList)
                                            {
                                                if (!imageFileExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                                                string pictureType = "JPEG"; // 縮圖一律存成 JPEG (見下方 pPicture.Save)
                                                string imgPath = Path.Combine(operationFileSaveAsPath, file);
                                                using System.Drawing.Image img = System.Drawing.Image.FromFile(imgPath);
                                                decimal perslow = (decimal)img.Height / (decimal)img.Width;
                                                int newWidth = 100;
                                                int newHeight = decimal.ToInt32(perslow * newWidth);
                                                using System.Drawing.Image pPicture = img.GetThumbnailImage(newWidth, newHeight, () => false, IntPtr.Zero);

                                                using MemoryStream PicturememoryStream = new MemoryStream();
                                                pPicture.Save(PicturememoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);

                                                int pictureIdx = 0;
                                                XSSFDrawing patriarch = (XSSFDrawing)sheet.CreateDrawingPatriarch();
                                                pictureIdx = Convert.ToInt32(Enum.Parse(typeof(PictureType), pictureType));

                                                if (pictureIdx != 0)
                                                {
                                                    int pictureIndex = workbook.AddPicture(PicturememoryStream.ToArray(), pictureIdx);
                                                    var anchor = new XSSFClientAnchor(XSSFShape.EMU_PER_PIXEL * picx, XSSFShape.EMU_PER_PIXEL * picy, 0, 0, i, rownum, 0, 0);
                                                    anchor.AnchorType = AnchorType.DontMoveAndResize;
                                                    XSSFPicture picture = (XSSFPicture)patriarch.CreatePicture(anchor, pictureIndex);
                                                    System.Drawing.Size prefSize = picture.GetImageDimension();
                                                    row.HeightInPoints = prefSize.Height;
                                                    picture.Resize();

                                                    picx += 105;
                                                }
                                            }
                                        }

                                        // Advances once per record, because column 8 is reached
                                        // once per row here.
                                        rownum++;
                                    }
                                    if (i == 9)
                                        cell.SetCellValue(op.finish_time == null ? null : ((DateTime)op.finish_time).ToString("yyyy/MM/dd HH:mm:ss"));
                                    if (i == 10)
                                        cell.SetCellValue(op.Created_at);
                                    cell.CellStyle = normal;
                                }
                            }
                        }
                    }

                    // Nothing is written to the file until this call, after whichever branch ran
                    // has filled its sheet.
                    workbook.Write(fs);
                }
                apiResult.Code = "0000";
                // The path is relative to wwwroot/excel. A type 1 export with no dates returns
                // operation/保養記錄.xlsx.
                apiResult.Data = "operation/" + excelname;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);

                return Ok(apiResult);
            }

            return Ok(apiResult);
        }

        /// <summary>
        /// Returns only id and name of live vendors whose layer3 tag is in the posted sub system
        /// tag list.
        /// </summary>
        public async Task<ApiResult<List<Operation_Firm>>> OpeFirSel([FromBody] OperationFindList ofl)
        {
            ApiResult<List<Operation_Firm>> apiResult = new ApiResult<List<Operation_Firm>>();
            List<Operation_Firm> operation_firm = new List<Operation_Firm>();
            try
            {
                string queryString = @"select id, name from operation_firm where deleted = 0 and device_system_category_layer3 in @sub_system_tag";
                operation_firm = await backendRepository.GetAllAsync<Operation_Firm>(queryString, new { ofl.sub_system_tag });
                apiResult.Code = "0000";
                apiResult.Data = operation_firm ;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// When a body is posted, returns full vendor rows with their category name, narrowed by
        /// the main and sub system tag lists that are not null. When no body is posted, returns
        /// only id and name of every live vendor.
        /// </summary>
        public async Task<ApiResult<List<Operation_Firm>>> OpeFirList([FromBody] OperationFindList ofl)
        {
            ApiResult<List<Operation_Firm>> apiResult = new ApiResult<List<Operation_Firm>>();
            List<Operation_Firm> operation_firm = new List<Operation_Firm>();
            string queryString = "";

            try
            {
                if (ofl != null)
                {
                    // The filters are collected first and then appended after the base SELECT in
                    // the next assignment. Keeping that order places them inside the WHERE clause.
                    // A null list adds no condition, so two null lists return every live vendor.
                    if (ofl.main_system_tag != null) { queryString += " and ofi.device_system_category_layer2 in @main_system_tag"; }
                    if (ofl.sub_system_tag != null) { queryString += " and ofi.device_system_category_layer3 in @sub_system_tag"; }

                    // Same category joins as the vendor export: v1 resolves layer2 to a main entry
                    // and v2 resolves layer3 to its child. v2.system_key becomes the category
                    // name.
                    queryString = @"select ofi.*, v2.system_key
                                    from operation_firm ofi
                                    left join variable v1 on ofi.device_system_category_layer2 = v1.system_value and v1.system_type = @main_system_type and v1.deleted = 0
                                    left join variable v2 on v1.id = v2.system_parent_id and ofi.device_system_category_layer3 = v2.system_value and v2.system_type = @sub_system_type and v2.deleted = 0
                                    where ofi.deleted = 0" + queryString;
                    operation_firm = await backendRepository.GetAllAsync<Operation_Firm>(queryString, new { main_system_type, sub_system_type, ofl.sub_system_tag, ofl.main_system_tag });
                }
                else
                {
                    queryString = @"select id, name from operation_firm where deleted = 0";
                    operation_firm = await backendRepository.GetAllAsync<Operation_Firm>(queryString);
                }

                apiResult.Code = "0000";
                apiResult.Data = operation_firm;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Reads one live vendor by id with its category name. Here v2 is limited only by parent,
        /// value and deleted, not by the sub system type.
        /// </summary>
        public async Task<ApiResult<Operation_Firm>> OpeFirRead([FromBody] OperationFindList ofl)
        {
            ApiResult<Operation_Firm> apiResult = new ApiResult<Operation_Firm>();
            Operation_Firm operation_firm = new Operation_Firm();
            try
            {
                string queryString = @"select ofi.*, v2.system_key
                                from operation_firm ofi
                                left join variable v1 on ofi.device_system_category_layer2 = v1.system_value and v1.system_type = @main_system_type and v1.deleted = 0 and ofi.device_system_category_layer2 = v1.system_value
                                left join variable v2 on v1.id = v2.system_parent_id and ofi.device_system_category_layer3 = v2.system_value and v2.deleted = 0
                                where ofi.deleted = 0 and ofi.id = @id";
                // Only the id and the main type are bound. Code is "0000" whether or not a vendor
                // was found.
                operation_firm = await backendRepository.GetOneAsync<Operation_Firm>(queryString, new { ofl.id, main_system_type });
                apiResult.Code = "0000";
                apiResult.Data = operation_firm;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Inserts a new vendor after checking that no live vendor already has its tax id number. A
        /// null tax id skips the check, so any number of vendors may lack one.
        /// </summary>
        public async Task<ApiResult<string>> SaveOpeFirm([FromBody] Operation_Firm of)
        {
            ApiResult<string> apiResult = new ApiResult<string>();

            try
            {
                if(of.tax_id_number != null)
                {
                    string criteria = "deleted = 0 AND tax_id_number = @tax_id_number";

                    //查找數據庫裡已存在厂商編號的對象
                    Operation_Firm existingData = await backendRepository.GetOneAsync<Operation_Firm>("operation_firm", criteria, new { of.tax_id_number });

                    // A duplicate returns Code "0002" with the message in Data, not Msg, and
                    // nothing is inserted.
                    if (existingData != null)
                    {
                        apiResult.Code = "0002";
                        apiResult.Data = "已有相同的统一编号";
                        return apiResult;
                    }
                }

                // deleted starts at 0 so the new vendor shows in lists. created_by is the current
                // user's userinfo_guid and created_at is the server's local time.
                var param2 = new Dictionary<string, object>()
                {
                    { "@deleted", 0 },
                    { "@device_system_category_layer2", of.device_system_category_layer2 },
                    { "@device_system_category_layer3", of.device_system_category_layer3},
                    { "@name", of.name},
                    { "@contact_person", of.contact_person},
                    { "@phone", of.phone},
                    { "@email", of.email},
                    { "@tax_id_number", of.tax_id_number},
                    { "@remark", of.remark},
                    { "@created_by", myUser.userinfo_guid},
                    { "@created_at", DateTime.Now }
                };

                await backendRepository.AddOneByCustomTable(param2, "operation_firm");
                apiResult.Code = "0000";
                apiResult.Data = "新增成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                // On failure the posted vendor is serialized to JSON and logged before the
                // exception message, so the log shows the exact input.
                string inputdata = System.Text.Json.JsonSerializer.Serialize<Operation_Firm>(of);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        public async Task<ApiResult<string>> EdtOneOpeFirm([FromBody] Operation_Firm of)
        {
            ApiResult<string> apiResult = new ApiResult<string>();

            try
            {
                string criteria = "deleted = 0 and id = @id";
                //查找數據庫裡已存在厂商編號的對象
                Operation_Firm existingData = await backendRepository.GetOneAsync<Operation_Firm>("operation_firm", criteria, new { of.id });

                if (existingData == null)
                {
                    apiResult.Code = "0001";
                    apiResult.Data = "無法找到厂商";
                    return apiResult;
                }

                if (of.tax_id_number != null)
                {
                    criteria = "deleted = 0 AND tax_id_number = @tax_id_number and id != @id";

                    //查找數據庫裡已存在厂商編號的對象
                    Operation_Firm existingData2 = await backendRepository.GetOneAsync<Operation_Firm>("operation_firm", criteria, new { of.tax_id_number, of.id });

                    if (existingData2 != null)
                    {
                        apiResult.Code = "0002";
                        apiResult.Data = "已有相同的统一编号";
                        return apiResult;
                    }
                }

                // The listed fields take the posted values. updated_by and updated_at record the
                // current user and the server's local time, and deleted and the created fields are
                // not touched.
                var param2 = new Dictionary<string, object>()
                {
                    { "@device_system_category_layer2", of.device_system_category_layer2 },
                    { "@device_system_category_layer3", of.device_system_category_layer3},
                    { "@name", of.name},
                    { "@contact_person", of.contact_person},
                    { "@phone", of.phone},
                    { "@email", of.email},
                    { "@tax_id_number", of.tax_id_number},
                    { "@remark", of.remark},
                    { "updated_by", myUser.userinfo_guid},
                    { "updated_at", DateTime.Now }
                };

                await backendRepository.UpdateOneByCustomTable(param2, "operation_firm", "id = '" + of.id + "'");

                apiResult.Code = "0000";
                apiResult.Data = "修改成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string inputdata = System.Text.Json.JsonSerializer.Serialize<Operation_Firm>(of);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Soft-deletes a vendor by setting deleted = 1, so it disappears from every list and read
        /// that filters on deleted = 0. The affected row count is not checked, so the reply is
        /// "0000" unless the statement throws.
        /// </summary>
        public async Task<ApiResult<string>> DelOpeFirm([FromBody] Operation_Firm or)
        {
            ApiResult<string> apiResult = new ApiResult<string>();
            try
            {
                string queryString = @"UPDATE operation_firm SET deleted = 1 WHERE id = @id";
                await backendRepository.ExecuteSql(queryString, new { or.id });

                apiResult.Code = "0000";
                apiResult.Data = "刪除成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string inputdata = System.Text.Json.JsonSerializer.Serialize<Operation_Firm>(or);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Lists maintenance (1) or repair (2) records with device name, handler name and each
        /// record's live attachments. Filters on created date range, main and sub system tags and a
        /// formId substring are added only when those values are supplied.
        /// </summary>
        public async Task<ApiResult<List<Operation_Record>>> OpeRecList([FromBody] OperationFindList ofl)
        {
            ApiResult<List<Operation_Record>> apiResult = new ApiResult<List<Operation_Record>>();
            List<Operation_Record> orl = new List<Operation_Record>();
            string queryString2 = "";
            try
            {
                // Any work_type other than 1 or 2, including null, returns "0001" before any query
                // runs.
                if(ofl.work_type != 1 && ofl.work_type != 2)
                {
                    apiResult.Code = "0001";
                    apiResult.Msg = "無此項目類別";
                    return apiResult;
                }

                if(ofl.start_created_at != null || ofl.end_created_at != null)
                {
                    // Either bound may be null. IFNULL turns a missing bound into the row's own
                    // created_at, so only the supplied side filters.
                    queryString2 += " and (opr.created_at >= ifnull(@start_created_at, opr.created_at) AND opr.created_at <= ifnull(@end_created_at, opr.created_at))";
                }

                if(ofl.main_system_tag != null) { queryString2 += " and opr.device_system_category_layer2 in @main_system_tag"; }
                if(ofl.sub_system_tag != null) { queryString2 += " and opr.device_system_category_layer3 in @sub_system_tag"; }
                // Substring match on the form number. A serial_number of 012 matches any formId
                // containing 012.
                if(ofl.serial_number != null) { queryString2 += " and opr.formId like concat('%', @serial_number, '%')"; }

                // Here device_name is the floor tag plus the device's full_name, while the export
                // joins the floor tag, device_last_name and device_serial_tag. The handler join
                // also requires ui.deleted = 0, so a record whose handler is deleted stays listed
                // with an empty user_full_name.
                string queryString = @"select opr.* , concat(d.device_floor_tag, ' ', d.full_name) as device_name, ui.full_name as user_full_name
                                   from operation_record opr
                                   left join device d on opr.fix_do_code = d.device_number and d.deleted = 0 and d.device_area_tag = SUBSTRING_INDEX(opr.fix_do_code, '_', 1)
					                                   and d.device_building_tag = SUBSTRING_INDEX(SUBSTRING_INDEX(fix_do_code, '_', 2), '_', -1)
                                                       and d.device_floor_tag = SUBSTRING_INDEX(SUBSTRING_INDEX(fix_do_code, '_', 5), '_', -1)
					                                   and d.device_system_tag = opr.device_system_category_layer2 and d.device_name_tag = opr.device_system_category_layer3	
                                   left join userinfo ui on opr.work_person_id = ui.userinfo_guid  and ui.deleted = 0
                                   where opr.deleted = 0 and opr.work_type = @work_type" + queryString2;
                // Every filter value is passed on each call. Only the placeholders appended to the
                // SQL refer to them.
                orl = await backendRepository.GetAllAsync<Operation_Record>(queryString, new { ofl.work_type, ofl.start_created_at, ofl.end_created_at, ofl.sub_system_tag, ofl.main_system_tag, ofl.serial_number });

                // One attachment query runs for each returned record, so the number of queries
                // grows with the number of records listed.
                if (orl.Count > 0)
                {
                    foreach (var or in orl)
                    {
                        queryString = @"select * from operation_record_file where record_id = @record_id and deleted = 0";
                        List<Operation_Record_File> lorf = await backendRepository.GetAllAsync<Operation_Record_File>(queryString, new { record_id = or.id });
                        or.lorf = lorf;
                    }
                }

                apiResult.Code = "0000";
                apiResult.Data = orl;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string inputdata = System.Text.Json.JsonSerializer.Serialize<OperationFindList>(ofl);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }


        /// <summary>
        /// Reads one live record by id with the matched device's area, building and floor tags and
        /// the handler's name, then loads its live attachments. The device join here matches on
        /// fix_do_code alone, without the segment checks used in the list.
        /// </summary>
        public async Task<ApiResult<Operation_Record>> OpeRecRead([FromBody] OperationFindList ofl)
        {
            ApiResult<Operation_Record> apiResult = new ApiResult<Operation_Record>();
            Operation_Record orl = new Operation_Record();
            try
            {
                string queryString = @"select opr.*,d.device_area_tag,d.device_building_tag,d.device_floor_tag, ui.full_name as user_full_name
                                   from operation_record opr
                                   left join device d on opr.fix_do_code = d.device_number
                                   left join userinfo ui on opr.work_person_id = ui.userinfo_guid 
                                   where opr.deleted = 0 and opr.id = @id";
                orl = await backendRepository.GetOneAsync<Operation_Record>(queryString, new { ofl.id });

                // The attachment query is skipped when no record comes back. Code is "0000" in
                // both cases.
                if (orl != null)
                {
                    queryString = @"select * from operation_record_file where record_id = @record_id and deleted = 0";
                    List<Operation_Record_File> lorf = await backendRepository.GetAllAsync<Operation_Record_File>(queryString, new { record_id = orl.id });
                    orl.lorf = lorf;
                }

                apiResult.Code = "0000";
                apiResult.Data = orl;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string inputdata = System.Text.Json.JsonSerializer.Serialize<OperationFindList>(ofl);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Inserts a record when the posted id has no row, otherwise updates that row. Uploaded
        /// files are saved under new GUID names in the upload folder, with one
        /// operation_record_file row each. The data binds from form fields, so files arrive in the
        /// same request as the record.
        /// </summary>
        public async Task<ApiResult<string>> SavOpeRecord([FromForm] Operation_Record or)
        {
            ApiResult<string> apiResult = new ApiResult<string>();
            try
            {
                // Checked before any write. If any attachment that carries a file has an original
                // name whose extension is not in FolderFunction.AllowedExtensions, the whole
                // request is refused with the generic "9999" message. A missing name is treated as
                // an empty string, whose extension is empty.
                if (or.lorf != null && or.lorf.Any(x => x.file != null && !FolderFunction.AllowedExtensions.Contains(Path.GetExtension(x.ori_file_name ?? ""))))
                {
                    apiResult.Code = "9999";
                    apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                    return apiResult;
                }

                // This lookup has no deleted filter, so posting the id of a soft-deleted record
                // takes the update path and not the insert path.
                string queryString = @"select * from operation_record where id = @id";
                Operation_Record ori = await backendRepository.GetOneAsync<Operation_Record>(queryString, new { or.id });

                // Next form number: take the newest formId created today, parse the digits after
                // the 10-character prefix ("op" plus yyyyMMdd) and add one. If today's last form
                // ends in 007, the new one ends in 008. With none today it ends in 001, and past
                // 999 the counter widens to four digits because PadLeft never trims.
                queryString = @"select formId from operation_record where convert(created_at, DATE) = convert(NOW(), DATE) order by id desc limit 1";
                string? formId = await backendRepository.GetOneAsync<string>(queryString);
                formId = formId == null ? "op" + DateTime.Now.ToString("yyyyMMdd") + "001" : "op" + DateTime.Now.ToString("yyyyMMdd") + (int.Parse(formId.Substring(10)) + 1).ToString().PadLeft(3, '0');

                if (ori == null)
                {
                    var param2 = new Dictionary<string, object>()
                    {
                        { "@deleted", 0 },
                        { "@formId", formId },
                        { "@location", or.location },
                        { "@location_code", or.location_code },
                        { "@device_system_category_layer2", or.device_system_category_layer2 },
                        { "@device_system_category_layer3", or.device_system_category_layer3 },
                        { "@work_type", or.work_type },
                        { "@error_code", or.error_code },
                        { "@fix_do", or.fix_do },
                        { "@fix_do_code", or.fix_do_code },
                        { "@fix_firm", or.fix_firm },
                        { "@status", or.status },
                        { "@work_person_id", or.work_person_id },
                        { "@start_time", or.start_time },
                        { "@end_time", or.end_time },
                        { "@work_time", or.work_time },
                        { "@finish_time", or.finish_time },
                        { "@notice", or.notice },
                        { "@description", or.description },
                        { "@created_by", myUser.userinfo_guid },
                        { "@created_at", DateTime.Now }
                    };
                    // The insert carries the computed formId. On the update path that number is
                    // computed but not used.
                    await backendRepository.AddOneByCustomTable(param2, "operation_record");

                    if (or.lorf != null && or.lorf.Count > 0)
                    {
                        foreach (var orfd in or.lorf)
                        {
                            Operation_Record_File orf = orfd;
                            // The new record's id is found through the formId just inserted, and
                            // this lookup repeats once for every attached file.
                            queryString = @"select id from operation_record where formId = @formId";
                            int getor = await backendRepository.GetOneAsync<int>(queryString, new { formId });

                            // The saved name is a new GUID plus the original extension, so
                            // photo.JPG is stored as <guid>.JPG. ori_file_name keeps the uploaded
                            // name for display.
                            Guid pictureguid = Guid.NewGuid();
                            var param4 = new Dictionary<string, object>()
                            {
                                { "@deleted", 0 },
                                { "@record_id", getor },
                                { "@ori_file_name", orf.ori_file_name },
                                { "@save_file_name", pictureguid + Path.GetExtension(orf.ori_file_name) },
                                { "@created_by", myUser.userinfo_guid },
                                { "@created_at", DateTime.Now }
                            };

                            // The upload folder is created on first use, before the file is opened
                            // for writing.
                            if (!Directory.Exists(operationFileSaveAsPath))
                            {
                                Directory.CreateDirectory(operationFileSaveAsPath);
                            }

                            string fileName = pictureguid + Path.GetExtension(orf.ori_file_name);
                            string filePath = Path.Combine(operationFileSaveAsPath, fileName);
                            // The file goes to disk before its row is inserted, so a failure in
                            // the insert leaves the file saved with no row pointing to it.
                            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                            {
                                orf.file.CopyTo(fileStream);
                            }

                            await backendRepository.AddOneByCustomTable(param4, "operation_record_file");
                        }
                    }

                    apiResult.Data = "新增成功";
                }
                else
                {
                    // formId, work_type and the created fields are not in the update set, so an
                    // edited record keeps its form number and type.
                    var param3 = new Dictionary<string, object>()
                    {
                        { "@location", or.location },
                        { "@location_code", or.location_code },
                        { "@device_system_category_layer2", or.device_system_category_layer2 },
                        { "@device_system_category_layer3", or.device_system_category_layer3 },
                        { "@error_code", or.error_code },
                        { "@fix_do", or.fix_do },
                        { "@fix_do_code", or.fix_do_code },
                        { "@fix_firm", or.fix_firm },
                        { "@status", or.status },
                        { "@work_person_id", or.work_person_id },
                        { "@start_time", or.start_time },
                        { "@end_time", or.end_time },
                        { "@work_time", or.work_time },
                        { "@finish_time", or.finish_time },
                        { "@notice", or.notice },
                        { "@description", or.description },
                        { "@updated_by", myUser.userinfo_guid },
                        { "@updated_at", DateTime.Now }
                    };
                    await backendRepository.UpdateOneByCustomTable(param3, "operation_record", "id = " + or.id);

                    if (or.lorf != null && or.lorf.Count > 0)
                    {
                        foreach (var orfd in or.lorf)
                        {
                            Operation_Record_File orf = orfd;
                            // An entry that describes an already saved attachment, meaning a
                            // non-zero id and both names set, is soft-deleted by its id.
                            if (orf.id != 0 && orf.save_file_name != null && orf.ori_file_name != null)
                            {
                                var param2 = new Dictionary<string, object>()
                                {
                                    { "@deleted", 1 },
                                };
                                await backendRepository.UpdateOneByCustomTable(param2, "operation_record_file", "id = " + orf.id);
                            }


                            
                            // An entry carrying a new upload is saved the same way as on insert,
                            // but tied directly to the posted record id. One entry can pass both
                            // checks and be handled by both blocks.
                            if (orf.ori_file_name != null && orf.file != null)
                            {
                                Guid pictureguid = Guid.NewGuid();
                                var param4 = new Dictionary<string, object>()
                                {
                                    { "@deleted", 0 },
                                    { "@record_id", or.id },
                                    { "@ori_file_name", orf.ori_file_name },
                                    { "@save_file_name", pictureguid + Path.GetExtension(orf.ori_file_name) },
                                    { "@created_by", myUser.userinfo_guid },
                                    { "@created_at", DateTime.Now }
                                };

                                if (!Directory.Exists(operationFileSaveAsPath))
                                {
                                    Directory.CreateDirectory(operationFileSaveAsPath);
                                }

                                string fileName = pictureguid + Path.GetExtension(orf.ori_file_name);
                                string filePath = Path.Combine(operationFileSaveAsPath, fileName);
                                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                                {
                                    orf.file.CopyTo(fileStream);
                                }

                                await backendRepository.AddOneByCustomTable(param4, "operation_record_file");
                            }
                        }
                    }

                    apiResult.Data = "修改成功";
                }
                // The steps above are separate repository calls. A failure partway keeps whatever
                // the earlier steps already wrote and returns "9999".
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string inputdata = System.Text.Json.JsonSerializer.Serialize<Operation_Record>(or);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }


        /// <summary>
        /// Soft-deletes the record's attachment rows first and then the record itself. The saved
        /// files stay on disk.
        /// </summary>
        public async Task<ApiResult<string>> DelOpeRecord([FromBody] Operation_Record or)
        {
            ApiResult<string> apiResult = new ApiResult<string>();
            try
            {
                string queryString = @"select formId from operation_record where id = @id";
                string formId = await backendRepository.GetOneAsync<string>(queryString, new { or.id });

                queryString = @"UPDATE operation_record_file SET deleted = 1 WHERE record_id = @record_id";
                await backendRepository.ExecuteSql(queryString, new { record_id = or.id });

                queryString = @"UPDATE operation_record SET deleted = 1 WHERE id = @id";
                await backendRepository.ExecuteSql(queryString, new { or.id });

                apiResult.Code = "0000";
                apiResult.Data = "刪除成功";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                string inputdata = System.Text.Json.JsonSerializer.Serialize<Operation_Record>(or);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + inputdata);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// Previews the next form number with the same rule as SavOpeRecord. Nothing is reserved,
        /// and SavOpeRecord computes its own number at insert time, so the saved number can differ
        /// if another record is created in between.
        /// </summary>
        public async Task<ApiResult<string>> GetFormId()
        {
            ApiResult<string> apiResult = new ApiResult<string>();
            try
            {

                // Only rows created today count, so numbering restarts at 001 each day. The day is
                // judged by the database's NOW(), while the prefix uses the web server's clock.
                string queryString = @"select formId from operation_record where convert(created_at, DATE) = convert(NOW(), DATE) order by id desc limit 1";
                string? formId = await backendRepository.GetOneAsync<string>(queryString);
                formId = formId == null ? "op" + DateTime.Now.ToString("yyyyMMdd") + "001" : "op" + DateTime.Now.ToString("yyyyMMdd") + (int.Parse(formId.Substring(10)) + 1).ToString().PadLeft(3, '0');

                apiResult.Code = "0000";
                apiResult.Data = formId;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return apiResult;
        }
    }
}
