/*
 * Exports posted real-time alerts to an .xlsx download and looks up the formId linked to an alert.
 * Both actions query operation_record for non-deleted rows whose error_code equals the alert's
 * uuid. The export runs that lookup once per row and puts the result in its last column. The
 * injected backend repository is the only state the actions share.
 */
using Autodesk.Forge.Model;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace FrontendWebApi.ApiControllers
{
    public class AlertController : MyBaseApiController<AlertController>
    {
        private readonly IBackendRepository backendRepository;

        public AlertController(IBackendRepository backendRepository)
        {
            this.backendRepository = backendRepository;
        }

        /// <summary>
        /// Builds one sheet with a fixed eight-column header row and one row per posted alert, then
        /// streams it back as an attachment without writing to disk.
        /// </summary>
        [HttpPost]
        public FileResult OpeExportExcel([FromBody] List<Alert> alerts)
        {
            //Excel字型
            XSSFWorkbook workbook = new XSSFWorkbook();

            // Header cells use headerStyle with thin borders, and content cells use the borderless
            // centred contentStyle.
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

            #region Sheet1
            //插入SheetName與Sheet分頁
            ISheet sheet = workbook.CreateSheet("即時告警");
            int rowIndex = 0;

            IRow rowSheet = sheet.CreateRow(rowIndex);

            // Eight equal columns of 20 * 384 = 7680 units, about 30 characters each at 1/256
            // character per unit.
            sheet.SetColumnWidth(0, 20 * 384);
            sheet.SetColumnWidth(1, 20 * 384);
            sheet.SetColumnWidth(2, 20 * 384);
            sheet.SetColumnWidth(3, 20 * 384);
            sheet.SetColumnWidth(4, 20 * 384);
            sheet.SetColumnWidth(5, 20 * 384);
            sheet.SetColumnWidth(6, 20 * 384);
            sheet.SetColumnWidth(7, 20 * 384);

            #region Excel標題
            ICell cell = rowSheet.CreateCell(0); //第一欄
            cell.SetCellValue("東別-樓層"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(1); //第二欄
            cell.SetCellValue("異常ID"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(2); //第三欄
            cell.SetCellValue("發生時間"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(3); //第四欄
            cell.SetCellValue("異常類別"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(4); //第五欄
            cell.SetCellValue("設備編號"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(5); //第六欄
            cell.SetCellValue("異常原因"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(6); //第七欄
            cell.SetCellValue("Ack 確認"); //填入內容
            cell.CellStyle = headerStyle;
            cell = rowSheet.CreateCell(7); //第八欄
            cell.SetCellValue("派工/維運單號"); //填入內容
            cell.CellStyle = headerStyle;
            #endregion
            #region Excel內容
            //內容
            if (alerts.Count > 0)
            {
                foreach (var alert in alerts)
                {
                    string strsql = "select formId from operation_record where error_code = @error_code and deleted = 0";

                    // The lookup starts without await, and formId.Result in column 7 blocks until
                    // it finishes. Each row therefore waits on its own database round trip, one
                    // alert after another.
                    Task<string> formId = backendRepository.GetOneAsync<string>(strsql, new {error_code = alert.uuid});

                    rowIndex++;
                    rowSheet = sheet.CreateRow(rowIndex);
                    // Each pass creates one cell, and the if chain picks the alert field for index
                    // j, so columns 0 to 7 match the header order. Every cell gets contentStyle.
                    for (int j = 0; j < 8; j++)
                    {
                        cell = rowSheet.CreateCell(j);
                        if (j == 0)
                        {
                            cell.SetCellValue(alert.buildingFloorName); //填入內容
                        }
                        if (j == 1)
                        {
                            cell.SetCellValue(alert.uuid); //填入內容
                        }
                        if (j == 2)
                        {
                            cell.SetCellValue(alert.Created_at); //填入內容
                        }
                        if (j == 3)
                        {
                            cell.SetCellValue(alert.alarmClass); //填入內容
                        }
                        if (j == 4)
                        {
                            cell.SetCellValue(alert.sourceName_zh); //填入內容
                        }
                        if (j == 5)
                        {
                            cell.SetCellValue(alert.msgText); //填入內容
                        }
                        if (j == 6)
                        {
                            cell.SetCellValue(alert.ackState_zh); //填入內容
                        }

                        if (j == 7)
                        {
                            // An exception from the lookup surfaces here wrapped in an
                            // AggregateException, and this method does not catch it.
                            cell.SetCellValue(formId.Result); //填入內容
                        }

                        cell.CellStyle = contentStyle;
                    }
                }
            }
            #endregion
            #endregion

            // AllowClose is set to false before workbook.Write. The stream is then flushed and
            // rewound to position 0 so File reads the whole workbook.
            NpoiMemoryStream ms = new NpoiMemoryStream();
            ms.AllowClose = false;
            workbook.Write(ms);
            ms.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            // The download name is fixed, and the response uses the standard OOXML spreadsheet
            // MIME type.
            return File(ms, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "廠商資料.xlsx");
        }

        /// <summary>
        /// 顯示運維單編號
        /// </summary>
        /// <param name="alerts"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ApiResult<string>> AlertList([FromBody] FindFormId alerts)
        {
            // Returns in Data the formId of one matching operation_record row (limit 1, no
            // ordering) for the posted uuid, with code 0000.
            ApiResult<string> apiResult = new ApiResult<string>(null);

            try
            {
                string strsql =@"select formId from operation_record where error_code = @error_code and deleted = 0 limit 1";
                string formid = await backendRepository.GetOneAsync<string>(strsql, new
                {
                    error_code = alerts.uuid
                });

                apiResult.Code = "0000";
                apiResult.Data = formid;
            }
            catch (Exception e)
            {

                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                // On failure the request body is serialised with System.Text.Json and logged
                // before the exception message, so the failing uuid can be traced. The caller gets
                // 9999 and the generic message.
                string json = System.Text.Json.JsonSerializer.Serialize(alerts);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + json);

                Logger.LogError("【" + controllerName + "/" + actionName + "】" + e.Message);
            }

            // The ApiResult is returned directly rather than as an ActionResult, so the 9999 case
            // also goes out with a 200 status.
            return apiResult;
        }

    }
}
