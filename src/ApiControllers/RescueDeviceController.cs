/*
 * Serves the fire-equipment endpoints: a building list, the floors of one building, a device table
 * filtered by building, floors and kind, and an Excel export. The building and floor endpoints
 * return Value/Name pairs whose Value holds building_guid or floor_guid, the identifiers that
 * RescueDeviceTable filters on. Each query endpoint catches its own exceptions and reports them as
 * code "9999" with a generic message and a log entry. ExportExcel builds a one-sheet NPOI workbook
 * in memory and streams it back.
 */
using FrontendWebApi.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Repository.BackendRepository.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// 消防器材
    /// </summary>
    public class RescueDeviceController : MyBaseApiController<RescueDeviceController>
    {
        private readonly IBackendRepository backendRepository;

        public RescueDeviceController(IBackendRepository backendRepository)
        {
            this.backendRepository = backendRepository;
        }

        /// <summary>
        /// 根據大樓取得樓層
        /// </summary>
        /// <param name="Building"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/RescueDevice/GetFloorByBuild")]
        public async Task<ApiResult<List<KeyValue>>> GetFloorByBuild(string Building)
        {
            ApiResult<List<KeyValue>> apiResult = new ApiResult<List<KeyValue>>(null);
            List<KeyValue> list = new List<KeyValue>();

            try
            {
                // Only floors that are not deleted and have status 0 are returned, in priority
                // order. An unknown building gives an empty list with code "0000".
                string sql = "select floor_guid as Value, full_name as Name from floor a where a.deleted = 0 and a.building_guid = @Building and a.status = 0 order by a.priority";
                list = await backendRepository.GetAllAsync<KeyValue>(sql, new { Building = Building });
                apiResult.Code = "0000";
                apiResult.Data = list;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                // Only the exception message is logged, not the stack trace.
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 表格資料
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/RescueDevice/RescueDeviceTable")]
        public async Task<ActionResult> RescueDeviceTable(RescueDeviceTableUse post)
        {
            List<RescueDeviceTable> list = new List<RescueDeviceTable>();
            ApiResult<List<RescueDeviceTable>> apiResult = new ApiResult<List<RescueDeviceTable>>(null);

            try
            {
                // Filters on the building, the set of floor GUIDs and the device kind, and orders
                // the rows by floor_name.
                list = await backendRepository.GetAllAsync<RescueDeviceTable>("rescue_device"
                    , "building_guid = @build and floor_guid in @floors and rescue_device_kind = @kind"
                    , new { build = post.build, floors = post.floors, kind = post.kind }
                    , "floor_name");
                apiResult.Code = "0000";
                apiResult.Data = list;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】");
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }

            // Unlike the other actions, the ApiResult is wrapped in an object under a "data"
            // property, so clients read data.code and data.data.
            return Json(new { data = apiResult });
        }

        /// <summary>
        /// 大樓清單
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("api/RescueDevice/BuildInfoList")]
        public async Task<ApiResult<List<KeyValue>>> BuildInfoList()
        {
            ApiResult<List<KeyValue>> apiResult = new ApiResult<List<KeyValue>>(null);
            List<KeyValue> list = new List<KeyValue>();

            try
            {
                // Buildings are ordered by priority; ties go to the most recently created first.
                string sql = "select building_guid as Value, full_name as Name from building a where a.deleted = 0 and a.status = 0 ORDER BY A.priority ASC, A.created_at DESC";
                list = await backendRepository.GetAllAsync<KeyValue>(sql, null);
                apiResult.Code = "0000";
                apiResult.Data = list;
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                Logger.LogError($"【{controllerName}/{actionName}】" + ex.Message);
            }

            return apiResult;
        }

        /// <summary>
        /// 輸出 Excel
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        public FileResult ExportExcel(string post)
        {
            // post is JSON text carrying build, kind and buildname. This action has no try/catch,
            // so a bad or null post throws to the caller.
            Excel ex = JsonConvert.DeserializeObject<Excel>(post);

            XSSFWorkbook wb = new XSSFWorkbook();

            IFont font = wb.CreateFont();
            font.FontName = "新細明體";
            font.FontHeightInPoints = 12;
            ICellStyle StyleFont = wb.CreateCellStyle();
            StyleFont.SetFont(font);
            StyleFont.Alignment = HorizontalAlignment.Center;
            StyleFont.VerticalAlignment = VerticalAlignment.Center;

            IFont font1_Times = wb.CreateFont();
            font1_Times.FontName = "Times New Roman";
            font1_Times.FontHeightInPoints = 12;

            IFont font2 = wb.CreateFont();
            font2.FontName = "新細明體";
            font2.FontHeightInPoints = 18;
            font2.IsBold = true;
            ICellStyle CenterFont = wb.CreateCellStyle();
            CenterFont.SetFont(font2);
            CenterFont.Alignment = HorizontalAlignment.Center;
            CenterFont.VerticalAlignment = VerticalAlignment.Center;

            ICellStyle StyleTitle = wb.CreateCellStyle();
            StyleTitle.SetFont(font);
            StyleTitle.Alignment = HorizontalAlignment.Left;
            StyleTitle.VerticalAlignment = VerticalAlignment.Center;

            ICellStyle StyleTitle_Times = wb.CreateCellStyle();
            StyleTitle_Times.SetFont(font);
            StyleTitle_Times.Alignment = HorizontalAlignment.Center;
            StyleTitle_Times.VerticalAlignment = VerticalAlignment.Center;
            StyleTitle_Times.BorderTop = BorderStyle.Thin;
            StyleTitle_Times.BorderBottom = BorderStyle.Thin;
            StyleTitle_Times.BorderRight = BorderStyle.Thin;
            StyleTitle_Times.BorderLeft = BorderStyle.Thin;

            ICellStyle StyleTitle_Times1 = wb.CreateCellStyle();
            StyleTitle_Times1.SetFont(font1_Times);
            StyleTitle_Times1.Alignment = HorizontalAlignment.Left;
            StyleTitle_Times1.VerticalAlignment = VerticalAlignment.Center;
            StyleTitle_Times1.BorderTop = BorderStyle.Thin;
            StyleTitle_Times1.BorderBottom = BorderStyle.Thin;
            StyleTitle_Times1.BorderRight = BorderStyle.Thin;
            StyleTitle_Times1.BorderLeft = BorderStyle.Thin;
            StyleTitle_Times1.WrapText = true;

            string sheetName = "";
            // Kind 0 selects the first sheet name; any other kind value selects the AED name,
            // which also becomes part of the download filename.
            if (ex.kind == 0)
            {
                sheetName = "滅火器";
            }
            else
            {
                sheetName = "AED";
            }

            ISheet sheet = wb.CreateSheet(sheetName);

            // Unlike RescueDeviceTable, there is no floor filter, so every floor of the building
            // is exported.
            var list = backendRepository.GetAllAsync<RescueDevice>("rescue_device"
                                                                    , "building_guid = @build and rescue_device_kind = @kind"
                                                                    , new { build = ex.build, kind = ex.kind }
                                                                    , "floor_name");

            int rowIndex = 0;
            IRow dataRow = sheet.CreateRow(rowIndex);
            ICell rowTitle;

            // NPOI widths are in 1/256 of a character, so 7680 makes each of the three columns 30
            // characters wide.
            sheet.SetColumnWidth(0, 7680);
            sheet.SetColumnWidth(1, 7680);
            sheet.SetColumnWidth(2, 7680);

            // The header cells are created out of order but placed by index: column 0 is floor, 1
            // is device number, 2 is location. This matches the data loop below.
            rowTitle = dataRow.CreateCell(1);
            rowTitle.SetCellValue("設備編號");
            // The header cells use the centered, thin-bordered style; the data cells below use the
            // centered style without borders.
            rowTitle.CellStyle = StyleTitle_Times;
            rowTitle = dataRow.CreateCell(0);
            rowTitle.SetCellValue("樓層");
            rowTitle.CellStyle = StyleTitle_Times;
            rowTitle = dataRow.CreateCell(2);
            rowTitle.SetCellValue("位置");
            rowTitle.CellStyle = StyleTitle_Times;

            // Reading Result blocks this synchronous action until the repository query finishes.
            foreach (RescueDevice il in list.Result)
            {
                // Data rows start at row 1, directly under the header row 0.
                rowIndex += 1;
                dataRow = sheet.CreateRow(rowIndex);

                for (int i = 0; i < 3; i++)
                {
                    rowTitle = dataRow.CreateCell(i);
                    if (i == 1)
                    {
                        rowTitle.SetCellValue(il.rescue_device_id);
                    }
                    if (i == 0)
                    {
                        rowTitle.SetCellValue(il.floor_name);
                    }
                    if (i == 2)
                    {
                        rowTitle.SetCellValue(il.location);
                    }
                    rowTitle.CellStyle = StyleFont;
                }
            }

            // The workbook is written into a stream that the FileResult below reads and sends.
            var memoryStream = new NpoiMemoryStream()
            {
                AllowClose = false
            };
            wb.Write(memoryStream);
            memoryStream.Flush();
            // Rewinding is required because a stream left at its end position gives the reader no
            // bytes.
            memoryStream.Seek(0, SeekOrigin.Begin);

            // The download name combines the building name and sheet name; for example, buildname
            // "A" with a non-zero kind gives "A-AED.xlsx".
            return File(memoryStream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"{ex.buildname}-{sheetName}.xlsx");
        }
    }
}
