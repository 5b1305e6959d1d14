/*
 * Exercises the operation endpoints: the cascading pickers, vendor (firm) add, edit and delete,
 * work orders with attachments, and the Excel export read back through api/df. Each test first
 * calls Seed, which inserts a fresh system, sub-system, area, building, floor and device whose
 * tags share a random suffix, so filters built from those tags pick out this test's rows and
 * Assert.Single can hold. Work orders go in as multipart forms through SaveRecordAnswer. The
 * export tests download the generated workbook and read it with NPOI, taking column 1 as the
 * location and row 0 as the header.
 */
using System.Drawing.Imaging;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json.Linq;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class OperationTests
    {
        private readonly AppFixture app;
        public OperationTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Sys, Sub, Area and Bui are the tags Seed writes, and Device is the device number built
        /// from them. U is the bare suffix, reused to rebuild names such as "區域" + U that the
        /// endpoints return.
        /// </summary>
        private record Tags(string Sys, string Sub, string Area, string Bui, string Device, string U);

        /// <summary>A system/sub-system, area, building, floor 1F and a device "TAREA_TBUI_SYS_SUB_1F_001" of its own.</summary>
        private static async Task<Tags> Seed()
        {
            // Eight hex characters of a new GUID. For example, suffix 1a2b3c4d gives Sys
            // "S1a2b3c4d" and Device "A1a2b3c4d_B1a2b3c4d_S1a2b3c4d_L1a2b3c4d_1F_001".
            var u = Guid.NewGuid().ToString("N")[..8];
            var t = new Tags("S" + u, "L" + u, "A" + u, "B" + u, $"A{u}_B{u}_S{u}_L{u}_1F_001", u);
            // The layer-3 insert takes LAST_INSERT_ID() as its system_parent_id, so it must come
            // straight after the layer-2 insert in this batch. Building, floor and device then
            // refer to the area and building by tag value, not by id.
            await AppFixture.Execute(@"INSERT INTO variable (system_type, system_key, system_value, system_priority, deleted) VALUES ('device_system_category_layer2', @k, @Sys, 1, 0);
                INSERT INTO variable (system_type, system_key, system_value, system_parent_id, system_priority, deleted) VALUES ('device_system_category_layer3', @k2, @Sub, LAST_INSERT_ID(), 1, 0);
                INSERT INTO variable (system_type, system_key, system_value, deleted) VALUES ('area', @k3, @Area, 0);
                INSERT INTO building (building_guid, building_tag, full_name, area_tag, deleted) VALUES (UUID(), @Bui, @k4, @Area, 0);
                INSERT INTO floor (floor_guid, full_name, building_tag, deleted) VALUES (UUID(), '1F', @Bui, 0);
                INSERT INTO device (device_guid, device_number, full_name, device_area_tag, device_building_tag, device_floor_tag, device_system_tag, device_name_tag, device_last_name, device_serial_tag, deleted)
                    VALUES (UUID(), @Device, '燈具', @Area, @Bui, '1F', @Sys, @Sub, '燈', '001', 0);",
                new { t.Sys, t.Sub, t.Area, t.Bui, t.Device, k = "系統" + u, k2 = "子系統" + u, k3 = "區域" + u, k4 = "大樓" + u });
            return t;
        }

        /// <summary>
        /// A new 20 by 10 bitmap encoded as PNG in memory; the same bytes are later compared
        /// against the downloaded file.
        /// </summary>
        private static byte[] Png()
        {
            using var bmp = new System.Drawing.Bitmap(20, 10);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>
        /// Asserts the "新增成功" answer, so it fits only new records (id "0"); tests that expect a
        /// refusal call SaveRecordAnswer directly.
        /// </summary>
        private async Task SaveRecord(Tags t, int workType, string location, byte[] photo, string fileName = "p.png") =>
            Assert.Equal("新增成功", (string)(await SaveRecordAnswer(t, workType, location, photo, fileName))["data"]);

        /// <summary>
        /// Builds a new work order (id "0", status "0") for the seeded device and sub-system. It
        /// carries one attachment under the indexed key lorf[0].file, with lorf[0].ori_file_name
        /// holding the same name. The lorf[i] prefix is how each attachment's fields are grouped in
        /// the form.
        /// </summary>
        private Task<JToken> SaveRecordAnswer(Tags t, int workType, string location, byte[] photo, string fileName) =>
            app.Send("Operation/SavOpeRecord", Multipart(new()
            {
                ["id"] = "0", ["work_type"] = workType.ToString(), ["status"] = "0", ["location"] = location, ["error_code"] = "E" + t.U,
                ["fix_do_code"] = t.Device, ["device_system_category_layer2"] = t.Sys, ["device_system_category_layer3"] = t.Sub,
                ["start_time"] = "2024-05-01T09:00", ["lorf[0].ori_file_name"] = fileName,
            }, ("lorf[0].file", fileName, photo)));

        /// <summary>The locations (column 1) of the rows that OpeExportExcel writes for this request.</summary>
        private async Task<List<string>> ExportedLocations(object request)
        {
            // The export answers a path in data; its second '/'-separated part is the file name,
            // which api/df serves with the token in the query string.
            var answer = await app.Post("Operation/OpeExportExcel", request);
            Assert.Equal("0000", (string)answer["code"]);
            var file = await app.Request(HttpMethod.Get, "api/df?path=operation&fileName=" + Uri.EscapeDataString(((string)answer["data"]).Split('/')[1]) + "&token=" + app.Token);
            var sheet = new XSSFWorkbook(await file.Content.ReadAsStreamAsync()).GetSheetAt(0);
            // Rows 1 to LastRowNum are data rows; for LastRowNum 3 they are rows 1, 2 and 3.
            // Math.Max keeps the count from going negative, which Enumerable.Range would reject.
            return Enumerable.Range(1, Math.Max(sheet.LastRowNum, 0)).Select(sheet.GetRow).Select(r => r.GetCell(1).StringCellValue).ToList();
        }

        [Fact]
        public async Task PickersAnswerSystemsAreasBuildingsFloorsAndDevices()
        {
            var t = await Seed();
            // Contains rather than Single, since MaiSysList answers every main system, including
            // other tests' rows.
            Assert.Contains((await app.Post("Operation/MaiSysList", new { }))["data"], v => (string)v["system_value"] == t.Sys);
            var sub = await app.Post("Operation/SubSysList", new { main_system_tag = new[] { t.Sys } });
            // Filtering by the seeded main tag leaves only the one child Seed made.
            Assert.Equal(t.Sub, (string)Assert.Single(sub["data"])["system_value"]);
            Assert.Contains((await app.Post("Operation/AreaList", new { }))["data"], a => (string)a["device_area_tag"] == t.Area && (string)a["area_name"] == "區域" + t.U);
            var bui = Assert.Single((await app.Post("Operation/BuiList", new { device_area_tag = t.Area }))["data"]);
            Assert.Equal(("大樓" + t.U, t.Bui), ((string)bui["building_name"], (string)bui["device_building_tag"]));
            Assert.Equal("1F", (string)Assert.Single((await app.Post("Operation/FloList", new { device_building_tag = t.Bui }))["data"])["device_floor_tag"]);
            var dev = Assert.Single((await app.Post("Operation/DevList", new { device_area_tag = t.Area, device_building_tag = t.Bui, list_sub_system_tag = new[] { t.Sub } }))["data"]);
            // device_name joins the floor tag and the device's full_name: "1F" plus "燈具".
            Assert.Equal((t.Device, "1F 燈具"), ((string)dev["device_number"], (string)dev["device_name"]));
        }

        [Fact]
        public async Task VendorsAreAddedListedReadEditedAndDeleted()
        {
            var t = await Seed();
            var firm = new { device_system_category_layer2 = t.Sys, device_system_category_layer3 = t.Sub, name = "廠商" + t.U, contact_person = "王", phone = "02-1", tax_id_number = t.U };
            Assert.Equal("0000", (string)(await app.Post("Operation/SaveOpeFirm", firm))["code"]);
            // A second save of the same firm answers "0002" instead of "0000", and the Single on
            // the next listing confirms that only one row exists.
            Assert.Equal("0002", (string)(await app.Post("Operation/SaveOpeFirm", firm))["code"]);

            var listed = Assert.Single((await app.Post("Operation/OpeFirList", new { main_system_tag = new[] { t.Sys } }))["data"]);
            // system_key here is the sub-system's key ("子系統" + U), not its tag value.
            Assert.Equal(("廠商" + t.U, "子系統" + t.U), ((string)listed["name"], (string)listed["system_key"]));
            var id = (int)listed["id"];
            Assert.Equal(id, (int)Assert.Single((await app.Post("Operation/OpeFirSel", new { sub_system_tag = new[] { t.Sub } }))["data"])["id"]);

            Assert.Equal("修改成功", (string)(await app.Post("Operation/EdtOneOpeFirm", new { id, firm.device_system_category_layer2, firm.device_system_category_layer3, name = "新廠商" + t.U, phone = "02-2", tax_id_number = t.U }))["data"]);
            var read = (await app.Post("Operation/OpeFirRead", new { id }))["data"];
            Assert.Equal(("新廠商" + t.U, "02-2"), ((string)read["name"], (string)read["phone"]));
            // The edit is expected to record the caller in updated_by, resolved here through
            // userinfo to the admin account.
            Assert.Equal("admin", (await AppFixture.Query<string>("SELECT u.account FROM operation_firm f JOIN userinfo u ON u.userinfo_guid = f.updated_by WHERE f.id = @id", new { id })).Single());

            await app.Post("Operation/DelOpeFirm", new { id });
            // A deleted firm reads back as null data rather than an error code.
            Assert.Equal(JTokenType.Null, (await app.Post("Operation/OpeFirRead", new { id }))["data"].Type);
        }

        [Fact]
        public async Task WorkOrdersAreSavedWithPhotosListedReadEditedAndDeleted()
        {
            var t = await Seed();
            var png = Png();
            var formId = (string)(await app.Post("Operation/GetFormId", new { }))["data"];
            // For example, "op20240501001": "op", today's date and three digits. The saved order
            // is expected to carry this same form id, so nothing else may save an order between
            // the two calls.
            Assert.Matches($"^op{DateTime.Now:yyyyMMdd}\\d{{3}}$", formId);
            await SaveRecord(t, 1, "機房" + t.U, png);

            var rec = Assert.Single((await app.Post("Operation/OpeRecList", new { work_type = 1, sub_system_tag = new[] { t.Sub } }))["data"]);
            Assert.Equal((formId, "1F 燈具"), ((string)rec["formId"], (string)rec["device_name"]));
            var photo = Assert.Single(rec["lorf"]);
            // The stored name is a 36-character GUID string plus the original extension,
            // independent of "p.png".
            Assert.Matches("^[0-9a-f-]{36}\\.png$", (string)photo["save_file_name"]);
            var download = await app.Request(HttpMethod.Get, "File/Download?type=operation&savename=" + photo["save_file_name"]);
            // The download must return the uploaded bytes unchanged.
            Assert.Equal(png, await download.Content.ReadAsByteArrayAsync());
            // A listing for work type 3, which this test never saved, answers "0001".
            Assert.Equal("0001", (string)(await app.Post("Operation/OpeRecList", new { work_type = 3 }))["code"]);

            // 編輯: 移除原照片, 加一張新的
            var id = (int)rec["id"];
            // A non-zero id makes SavOpeRecord update the record and answer "修改成功". Status "1" is
            // read back as status_name "完成".
            Assert.Equal("修改成功", (string)(await app.Send("Operation/SavOpeRecord", Multipart(new()
            {
                ["id"] = id.ToString(), ["work_type"] = "1", ["status"] = "1", ["location"] = "新位置" + t.U, ["fix_do_code"] = t.Device,
                ["lorf[0].id"] = (string)photo["id"], ["lorf[0].ori_file_name"] = "p.png", ["lorf[0].save_file_name"] = (string)photo["save_file_name"],
                ["lorf[1].ori_file_name"] = "q.png",
            }, ("lorf[1].file", "q.png", png))))["data"]);
            var read = (await app.Post("Operation/OpeRecRead", new { id }))["data"];
            // device_building_tag is not in the edit form; it comes back through the device named
            // in fix_do_code.
            Assert.Equal(("新位置" + t.U, "完成", t.Bui), ((string)read["location"], (string)read["status_name"], (string)read["device_building_tag"]));
            Assert.Equal("q.png", (string)Assert.Single(read["lorf"])["ori_file_name"]);

            Assert.Equal("刪除成功", (string)(await app.Post("Operation/DelOpeRecord", new { id }))["data"]);
            Assert.Equal(JTokenType.Null, (await app.Post("Operation/OpeRecRead", new { id }))["data"].Type);
            // The test expects both attachments to end up flagged deleted: p.png, dropped by the
            // edit, and q.png, dropped with the record.
            Assert.Equal(2, (await AppFixture.Query<int>("SELECT COUNT(*) FROM operation_record_file WHERE record_id = @id AND deleted = 1", new { id })).Single());
        }

        [Fact]
        public async Task ExportWritesVendorsAndOrdersWithDeviceNamesAndPhotosFetchedThroughDf()
        {
            var t = await Seed();
            await app.Post("Operation/SaveOpeFirm", new { device_system_category_layer2 = t.Sys, device_system_category_layer3 = t.Sub, name = "廠商" + t.U, tax_id_number = "X" + t.U });
            await SaveRecord(t, 1, "保養" + t.U, Png());
            await SaveRecord(t, 2, "維修" + t.U, Png());

            // With a work type, the export lists orders of that type; with null, it lists vendors,
            // with the sub-system key in column 0 and the name in column 1.
            async Task<XSSFWorkbook> Export(int? work_type)
            {
                var answer = await app.Post("Operation/OpeExportExcel", new { work_type });
                Assert.Equal("0000", (string)answer["code"]);
                var name = ((string)answer["data"]).Split('/')[1];
                var file = await app.Request(HttpMethod.Get, "api/df?path=operation&fileName=" + Uri.EscapeDataString(name) + "&token=" + app.Token);
                return new XSSFWorkbook(await file.Content.ReadAsStreamAsync());
            }
            // 保養 (設備名稱 第 3 欄, 照片 第 7 欄) 與 維修 (第 4 欄, 第 8 欄)
            foreach (var (type, nameCol, photoCol) in new[] { (1, 3, 7), (2, 4, 8) })
            {
                var sheet = (XSSFSheet)(await Export(type)).GetSheetAt(0);
                // The row is found by this test's location text in column 1; Single fails if that
                // location appears twice.
                var row = Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow).Single(r => r.GetCell(1).StringCellValue == (type == 1 ? "保養" : "維修") + t.U);
                // Unlike the picker's "1F 燈具", the export name joins the floor, device_last_name
                // and device_serial_tag.
                Assert.Equal("1F 燈 001", row.GetCell(nameCol).StringCellValue);
                // A picture counts only if its anchor starts on the same zero-based row and in the
                // photo column for that work type.
                Assert.Contains(((XSSFDrawing)sheet.GetDrawingPatriarch()).GetShapes().OfType<XSSFPicture>(),
                    p => p.GetAnchor() is XSSFClientAnchor a && a.Row1 == row.RowNum && a.Col1 == photoCol);
            }
            var firms = (await Export(null)).GetSheetAt(0);
            Assert.Contains(Enumerable.Range(1, firms.LastRowNum).Select(firms.GetRow), r => r.GetCell(1).StringCellValue == "廠商" + t.U && r.GetCell(0).StringCellValue == "子系統" + t.U);
        }

        [Fact]
        public async Task ExportTakesOnlyTheOrdersCreatedBetweenItsStartAndEndDates()
        {
            var t = await Seed();
            await SaveRecord(t, 2, "期間" + t.U, Png());
            // The first window spans today, when the order was just saved; the second lies wholly
            // in January 2020.
            Assert.Contains("期間" + t.U, await ExportedLocations(new { work_type = 2, startdate = DateTime.Today.AddDays(-1), enddate = DateTime.Today.AddDays(2) }));
            Assert.DoesNotContain("期間" + t.U, await ExportedLocations(new { work_type = 2, startdate = new DateTime(2020, 1, 1), enddate = new DateTime(2020, 1, 31) }));
        }

        [Fact]
        public async Task ExportWritesAnOrderWhoseAttachmentIsAPdf()
        {
            var t = await Seed();
            // The attachment starts with a PDF header, so the export has to write the row even
            // though there is no image to place.
            await SaveRecord(t, 1, "文件" + t.U, System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n"), "report.pdf");
            Assert.Contains("文件" + t.U, await ExportedLocations(new { work_type = 1 }));
        }

        [Fact]
        public async Task SavOpeRecordRefusesAnAttachmentWhoseTypeIsNotAllowed()
        {
            var t = await Seed();
            // An .html attachment is expected to give "9999". The empty query then shows that no
            // record row was written for that location.
            Assert.Equal("9999", (string)(await SaveRecordAnswer(t, 1, "網頁" + t.U, System.Text.Encoding.UTF8.GetBytes("<p>hi</p>"), "note.html"))["code"]);
            Assert.Empty(await AppFixture.Query<int>("SELECT id FROM operation_record WHERE location = @l", new { l = "網頁" + t.U }));
        }
    }
}
