/*
 * Serves the emergency-response contact list. Two lookup actions read grouping and disaster
 * entries from the variable table. The table, PDF and Excel actions all run the same
 * emergency_member query, joined to grouping and department names. The exports lay those rows out
 * in six columns (group, name, department, phone, LINE ID, email), save the file under
 * wwwroot/Excel with a timestamped name and return its path relative to wwwroot; Clear takes such
 * a path and deletes the file. Outcomes are reported in ApiResult.Code: "0000" on success, "9999"
 * when an exception is caught, and "5000" with BadRequest where an action checks jwtlife and finds
 * it false.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.IO;
using NPOI.XSSF.UserModel;
using System;
using FrontendWebApi.Models;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// 緊急應變聯絡清單
    /// </summary>
    public class EmergencyContactController : MyBaseApiController<EmergencyContactController>
    {
        /// <summary>
        /// Runs every query in this controller; each GetAllAsync call returns the rows mapped into
        /// a List of the requested model type.
        /// </summary>
        private readonly IBackendRepository backendRepository;

        private readonly IFrontendRepository frontendRepository;

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="backendRepository">Backend SQL Repository</param>
        /// <param name="frontendRepository">Frontend SQL Repository</param>
        public EmergencyContactController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        /// <summary>
        /// Returns the grouping entries under system_parent_id, ordered by system_priority, with
        /// system_key exposed as name and system_value as value; deleted entries are excluded. This
        /// action does not check jwtlife.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<KeyValueID>>> GetGroupingList(int system_parent_id)
        {
            var apiResult = new ApiResult<List<KeyValueID>>();
            List<KeyValueID> keyValueList = new List<KeyValueID>();

            try
            {
                // The id is an int, so it can only be formatted into the SQL as digits; a request
                // without it binds to 0 and simply matches whatever entries have parent 0.
                var keyValue = await backendRepository.GetAllAsync<KeyValueID>(string.Format(@"select id, system_key as name,system_value as value from variable where deleted = 0 and system_parent_id = {0} and system_type = 'grouping' order by system_priority", system_parent_id));
                keyValueList = keyValue;
                apiResult.Data = keyValueList;
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";
                // The parent id is logged on its own line before the message, so the failing input
                // can be matched to the error.
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + system_parent_id);
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }
            return apiResult;

        }

        /// <summary>
        /// Lists every non-deleted disaster entry as Name/Value pairs. There is no order clause, so
        /// the order is whatever the database returns. Like GetGroupingList, it does not check
        /// jwtlife.
        /// </summary>
        [HttpPost]
        public async Task<ApiResult<List<KeyValue>>> DisasterList()
        {
            var apiResult = new ApiResult<List<KeyValue>>();
            List<KeyValue> disasterList = new List<KeyValue>();

            try
            {
                // The aliases Value and Name are what let the columns map onto the KeyValue result
                // type.
                string sql = "select system_value as Value, system_key as Name from variable a where a.system_type = 'disaster' and a.deleted = 0";
                var disaster = await backendRepository.GetAllAsync<KeyValue>(sql);
                disasterList = disaster;
                apiResult.Code = "0000";
                apiResult.Data = disasterList;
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
        /// Returns the contact rows for the groupings chosen by the caller, which is the same row
        /// set the PDF and Excel exports render. Unlike the lookup actions, a failure here still
        /// returns 200 OK, with code 9999 and no Msg set.
        /// </summary>
        [HttpPost]
        [Route("api/EmergencyContact/EmergencyContactTable")]
        public async Task<ActionResult<ApiResult<List<EmergencyContactTable>>>> EmergencyContactTable(List<int> selectgroupidlist)
        {
            List<EmergencyContactTable> emergencyContactList = new List<EmergencyContactTable>();

            var apiResult = new ApiResult<List<EmergencyContactTable>>();

            // Checked before any database work, so a request rejected here never reaches the
            // query.
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            try
            {
                // Both joins are left joins, so a member whose grouping id or department value has
                // no matching entry is still listed, with a null groupingName or departmentName.
                // Departments are matched on system_value rather than id and only against
                // non-deleted department entries. The selected ids travel as the parameter
                // @groupinglist instead of being formatted into the text.
                var emergencyContact = await backendRepository.GetAllAsync<EmergencyContactTable>(@"
                    select  v.system_key groupingName,va.system_key departmentName,em.* from emergency_member em left join variable v on em.grouping = v.id
                    left join (select * from variable vs where vs.system_type = 'department' and vs.deleted = 0) va on va.system_value = em.department
                    where em.grouping in @groupinglist and em.deleted = 0",
                     new
                     {
                         groupinglist = selectgroupidlist
                     }
                );

                emergencyContactList = emergencyContact;
                apiResult.Code = "0000";
                apiResult.Data = emergencyContactList;
            }
            catch (System.Exception ex)
            {
                apiResult.Code = "9999";
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }
            return Ok(apiResult);
        }


        /// <summary>
        /// Builds the contact table as a PDF in memory, copies it to a timestamped file under
        /// wwwroot/Excel and returns that file's relative path. The grouping ids and the disaster
        /// title come from the posted export object.
        /// </summary>
        [HttpPost]
        [Route("api/EmergencyContact/PDF")]
        public async Task<ActionResult<ApiResult<string>>> ExportPDF(export post)
        {
            var apiResult = new ApiResult<string>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            // Created outside the using blocks so the finished PDF bytes are still available after
            // the Document and PdfWriter are disposed.
            MemoryStream fileStream = new MemoryStream();

            try
            {
                var emergencyContact = await backendRepository.GetAllAsync<EmergencyContactTable>(@"
                    select  v.system_key groupingName,va.system_key departmentName,em.* from emergency_member em left join variable v on em.grouping = v.id
                    left join (select * from variable vs where vs.system_type = 'department' and vs.deleted = 0) va on va.system_value = em.department
                    where em.grouping in @groupinglist and em.deleted = 0",
                     new
                     {
                         groupinglist = post.groupidlist
                     }
                );

                using (Document doc = new Document())
                {

                    using (PdfWriter writer = PdfWriter.GetInstance(doc, fileStream))
                    {
                        // Stops the writer from closing fileStream when the document closes;
                        // without it, the WriteTo call further down would fail on a closed
                        // MemoryStream.
                        writer.CloseStream = false;
                        //添加内容
                        BaseFont fontChinese = BaseFont.CreateFont("C:/Windows/Fonts/kaiu.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                        // 14-point font from kaiu.ttf, embedded with Identity-H encoding so the
                        // Chinese headings and names can be drawn. Every cell uses it.
                        iTextSharp.text.Font fontDefault = new iTextSharp.text.Font(fontChinese, 14);

                        // Must come before any doc.Add; iText rejects content added to a document
                        // that is not open.
                        doc.Open();
                        //table row
                        PdfPTable table = new PdfPTable(new float[] { 1, 1, 1, 1, 1, 1 });
                        //Set the total width of the pdf file
                        table.TotalWidth = 480.0f;
                        //Table does not expand automatically beyond the width of the file
                        table.LockedWidth = true;

                        //设置标题行
                        PdfPCell cell;
                        // The title cell spans all six columns, so it fills the first row by
                        // itself; if disaster is null the title reads just "-聯絡清單".
                        cell = new PdfPCell(new Phrase("" + post.disaster + "-聯絡清單", fontDefault));
                        cell.Colspan = 6;
                        table.AddCell(cell);

                        //开始添加其他行
                        table.AddCell(new Phrase("組別", fontDefault));
                        table.AddCell(new Phrase("姓名", fontDefault));
                        table.AddCell(new Phrase("部門", fontDefault));
                        table.AddCell(new Phrase("電話", fontDefault));
                        table.AddCell(new Phrase("LINE ID", fontDefault));
                        table.AddCell(new Phrase("電子信箱", fontDefault));

                        // Each contact adds exactly six cells and so completes one row. The six
                        // equal relative widths split the locked 480-point total into 80 points
                        // per column. An empty result leaves only the title and header rows.
                        foreach (var p in emergencyContact)
                        {
                            table.AddCell(new Phrase(p.groupingName, fontDefault));
                            table.AddCell(new Phrase(p.full_name, fontDefault));
                            table.AddCell(new Phrase(p.departmentName, fontDefault));
                            table.AddCell(new Phrase(p.phone, fontDefault));
                            table.AddCell(new Phrase(p.lineid, fontDefault));
                            table.AddCell(new Phrase(p.email, fontDefault));
                        }

                        // The table is added once, after all rows are built, and Close then
                        // finishes the PDF so fileStream holds the complete file before it is read
                        // below.
                        doc.Add(table);
                        doc.Close();
                    }
                }

                // Turns the current time into a yyyyMMdd_HHmmss-style stamp for the file name. Two
                // exports in the same second produce the same name, and the later one overwrites
                // the earlier.
                string datetime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                datetime = datetime.Replace("/", "");
                datetime = datetime.Replace(" ", "_");
                datetime = datetime.Replace(":", "");
                byte[] fileBytes = fileStream.ToArray();
                fileStream.Position = 0;

                // Creates wwwroot and wwwroot/Excel as needed and does nothing if they already
                // exist, so the FileStream below has a folder to write into.
                Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Excel"));
                string path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Excel", "緊急應變_聯絡清單_" + datetime + ".pdf");
                // FileMode.Create replaces any existing file of the same name.
                FileStream target = new FileStream(path, FileMode.Create, FileAccess.Write);
                fileStream.WriteTo(target);
                target.Close();
                fileStream.Close();

                // This path is relative to wwwroot, which is the form Clear expects when the file
                // is later removed.
                apiResult.Data = Path.Combine("Excel", "緊急應變_聯絡清單_" + datetime + ".pdf");
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                apiResult.Code = "9999";
                // On failure, Data carries the exception message instead of a path.
                apiResult.Data = ex.Message;
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return Ok(apiResult);
        }


        /// <summary>
        /// Builds the same contact table as an .xlsx workbook with NPOI, saves it under
        /// wwwroot/Excel and returns the relative path. The styles are created before the try, so a
        /// failure there is not caught by this action's handler.
        /// </summary>
        [HttpPost]
        [Route("api/EmergencyContact/Excel")]
        public async Task<ActionResult<ApiResult<string>>> ExportExcel(export post)
        {
            var apiResult = new ApiResult<string>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            XSSFWorkbook workbook = new XSSFWorkbook();

            NPOI.SS.UserModel.IFont font5 = workbook.CreateFont();
            font5.FontName = "新細明體";
            font5.FontHeightInPoints = 12;

            //只設定字體大小樣式(Body)
            NPOI.SS.UserModel.ICellStyle style12 = workbook.CreateCellStyle();
            // style12 is the style applied to every data cell: 12-point font, centered both ways,
            // no borders.
            style12.SetFont(font5); //改成自己的字形
            style12.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;//水平置中
            style12.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;//垂直置中

            //設定字型
            NPOI.SS.UserModel.IFont font12 = workbook.CreateFont();
            font12.FontName = "Times New Roman";
            font12.FontHeightInPoints = 12;

            NPOI.SS.UserModel.IFont font20 = workbook.CreateFont();
            font20.FontName = "新細明體";
            font20.FontHeightInPoints = 18;
            font20.IsBold = true;

            //只設定字體大小樣式(Head)
            NPOI.SS.UserModel.ICellStyle style20 = workbook.CreateCellStyle();
            style20.SetFont(font20); //改成自己的字形
            style20.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;//水平置中
            style20.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;//垂直置中

            //只設定字體大小樣式
            NPOI.SS.UserModel.ICellStyle style202 = workbook.CreateCellStyle();
            style202.SetFont(font5); //改成自己的字形
            style202.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;//向左對齊
            style202.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;//垂直置中

            //只設定字體大小與框線樣式
            NPOI.SS.UserModel.ICellStyle styleLine12 = workbook.CreateCellStyle();
            styleLine12.SetFont(font5); //改成自己的字形
            styleLine12.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;//水平置中
            styleLine12.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;//垂直置中
            styleLine12.BorderTop  = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLine12.BorderBottom = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLine12.BorderRight = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLine12.BorderLeft = NPOI.SS.UserModel.BorderStyle.Thin;

            //只設定字體大小與框線樣式(body)
            NPOI.SS.UserModel.ICellStyle styleLineBody = workbook.CreateCellStyle();
            styleLineBody.SetFont(font12); //改成自己的字形
            styleLineBody.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;//向左對齊
            styleLineBody.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;//垂直置中
            styleLineBody.BorderTop = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLineBody.BorderBottom = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLineBody.BorderRight = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLineBody.BorderLeft = NPOI.SS.UserModel.BorderStyle.Thin;
            styleLineBody.WrapText = true;

            try
            {
                var emergencyContact = await backendRepository.GetAllAsync<EmergencyContactTable>(@"
                    select  v.system_key groupingName,va.system_key departmentName,em.* from emergency_member em left join variable v on em.grouping = v.id
                    left join (select * from variable vs where vs.system_type = 'department' and vs.deleted = 0) va on va.system_value = em.department
                    where em.grouping in @groupinglist and em.deleted = 0",
                     new
                     {
                         groupinglist = post.groupidlist
                     }
                );

                //依據傳入的格式建立SHEET
                NPOI.SS.UserModel.ISheet _sheet12 = workbook.CreateSheet("" + post.disaster + "-聯絡清單");
                // Row index shared by the header and data loops; the header takes row 0 and each
                // contact takes the next row.
                int _iRow;
                NPOI.SS.UserModel.IRow NPOIRow;
                NPOI.SS.UserModel.ICell NPOICell;

                _iRow = 0;
                NPOIRow = _sheet12.CreateRow(_iRow);
                // Column widths are in 1/256ths of a character, so 256 * 15 makes each of the six
                // columns about 15 characters wide.
                _sheet12.SetColumnWidth(0, 256 * 15);
                _sheet12.SetColumnWidth(1, 256 * 15);
                _sheet12.SetColumnWidth(2, 256 * 15);
                _sheet12.SetColumnWidth(3, 256 * 15);
                _sheet12.SetColumnWidth(4, 256 * 15);
                _sheet12.SetColumnWidth(5, 256 * 15);

                NPOICell = NPOIRow.CreateCell(0);
                NPOICell.SetCellValue("組別");
                NPOICell.CellStyle = styleLine12;


                NPOICell = NPOIRow.CreateCell(1);
                NPOICell.SetCellValue("姓名");
                NPOICell.CellStyle = styleLine12;

                NPOICell = NPOIRow.CreateCell(2);
                NPOICell.SetCellValue("部門");
                NPOICell.CellStyle = styleLine12;

                NPOICell = NPOIRow.CreateCell(3);
                NPOICell.SetCellValue("電話");
                NPOICell.CellStyle = styleLine12;

                NPOICell = NPOIRow.CreateCell(4);
                NPOICell.SetCellValue("LINE ID");
                NPOICell.CellStyle = styleLine12;

                NPOICell = NPOIRow.CreateCell(5);
                NPOICell.SetCellValue("電子信箱");
                NPOICell.CellStyle = styleLine12;

                // Rows are created in query order starting at row 1. An empty result leaves a
                // sheet with only the header row.
                foreach (var p in emergencyContact)
                {
                    _iRow = _iRow + 1;
                    NPOIRow = _sheet12.CreateRow(_iRow);

                    NPOICell = NPOIRow.CreateCell(0);
                    NPOICell.SetCellValue(p.groupingName);
                    // Data cells use style12, so only the header row has borders.
                    NPOICell.CellStyle = style12;

                    NPOICell = NPOIRow.CreateCell(1);
                    NPOICell.SetCellValue(p.full_name);
                    NPOICell.CellStyle = style12;

                    NPOICell = NPOIRow.CreateCell(2);
                    NPOICell.SetCellValue(p.departmentName);
                    NPOICell.CellStyle = style12;

                    NPOICell = NPOIRow.CreateCell(3);
                    NPOICell.SetCellValue(p.phone);
                    NPOICell.CellStyle = style12;

                    NPOICell = NPOIRow.CreateCell(4);
                    NPOICell.SetCellValue(p.lineid);
                    NPOICell.CellStyle = style12;

                    NPOICell = NPOIRow.CreateCell(5);
                    NPOICell.SetCellValue(p.email);
                    NPOICell.CellStyle = style12;
                }

                // Makes sure wwwroot and then wwwroot/Excel exist before the file is opened for
                // writing.
                if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")))
                {
                    Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot"));
                }

                if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Excel")))
                {
                    Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Excel"));
                }

                //儲存位置
                string datetime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                datetime = datetime.Replace("/", "");
                datetime = datetime.Replace(" ", "_");
                datetime = datetime.Replace(":", "");
                // Same timestamp scheme as the PDF export, with an .xlsx extension; a second
                // export within the same second overwrites the first.
                string path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Excel", "緊急應變_聯絡清單_" + datetime + ".xlsx");
                FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write);
                // Serializes the whole workbook to the file; the Close that follows flushes and
                // releases it.
                workbook.Write(file);
                file.Close();

                // Relative to wwwroot, matching what Clear takes as input.
                apiResult.Data = Path.Combine("Excel", "緊急應變_聯絡清單_" + datetime + ".xlsx");
                apiResult.Code = "0000";
            }
            catch(Exception ex)
            {
                apiResult.Code = "9999";
                // As in the PDF export, the exception message is returned in Data on failure.
                apiResult.Data = ex.Message;
                Logger.LogError("【" + controllerName + "/" + actionName + "】" + ex.Message);
            }

            return Ok(apiResult);
        }


        /// <summary>
        /// Deletes one exported file, identified by a path relative to wwwroot such as the one the
        /// export actions return.
        /// </summary>
        [HttpPost]
        [Route("api/EmergencyContact/Clear")]
        public async Task<ActionResult<ActionResult<string>>> Clear(string post)
        {
            var apiResult = new ApiResult<string>();
            if (!jwtlife)
            {
                apiResult.Code = "5000";
                return BadRequest(apiResult);
            }

            try
            {
                // GetFullPath resolves ".." segments, so the check below compares the real target
                // location and not the raw text that was posted.
                string root = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot"));
                string exportRoot = Path.GetFullPath(Path.Combine(root, "Excel"));
                // If post is absolute, Path.Combine returns it unchanged, and it is then held to
                // the same check. A null post makes Combine throw, which ends in code 9999.
                string path = Path.GetFullPath(Path.Combine(root, post));
                // Appending the separator requires the file to be inside Excel: "Excel/a.pdf"
                // passes, while "Excel/../x.txt" resolves to wwwroot/x.txt and fails, as would a
                // sibling folder such as "Excel2".
                if (path.StartsWith(exportRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                // Reported as success even when nothing was deleted because the file was missing
                // or outside the export folder.
                apiResult.Code = "0000";
            }
            catch (Exception ex)
            {
                // The exception is not logged here, unlike in the other actions.
                apiResult.Code = "9999";
            }

            return Ok(apiResult);
        }

    }
}
