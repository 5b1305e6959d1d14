/*
 * Seeds a building with two floors and three rescue devices through SQL. It then checks the floor
 * and building pickers, the device table filtered by building, floors and kind, and the Excel
 * export for one kind. Form sends url-encoded bodies in which repeated keys such as floors appear
 * once per value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class RescueDeviceTests
    {
        private readonly AppFixture app;
        public RescueDeviceTests(AppFixture app) => this.app = app;

        /// <summary>A building with floors 1F and 2F, an extinguisher on each and an AED on 1F; returns the guids.</summary>
        private static async Task<(string b, string f1, string f2)> Building(string name)
        {
            string b = Guid.NewGuid().ToString(), f1 = Guid.NewGuid().ToString(), f2 = Guid.NewGuid().ToString();
            await AppFixture.Execute("INSERT INTO building (building_guid, full_name, priority, status, deleted) VALUES (@b, @name, 1, 0, 0)", new { b, name });
            // 2F is inserted before 1F, with priorities 2 and 1, so the expected order 1F, 2F
            // cannot come from insertion order.
            await AppFixture.Execute("INSERT INTO floor (floor_guid, building_guid, full_name, priority, status, deleted) VALUES (@f2, @b, '2F', 2, 0, 0), (@f1, @b, '1F', 1, 0, 0)", new { f1, f2, b });
            // The two extinguishers are kind 0 and the AED is kind 1; E-2 is also inserted before
            // E-1.
            await AppFixture.Execute(@"INSERT INTO rescue_device (rescue_device_guid, rescue_device_id, building_guid, floor_guid, floor_name, location, rescue_device_kind) VALUES
                (UUID(), 'E-2', @b, @f2, '2F', '樓梯間', 0), (UUID(), 'E-1', @b, @f1, '1F', '大廳', 0), (UUID(), 'A-1', @b, @f1, '1F', '服務台', 1)", new { b, f1, f2 });
            return (b, f1, f2);
        }

        private Task<JToken> Form(string url, params (string k, object v)[] f) =>
            app.Send(url, new FormUrlEncodedContent(f.Select(p => new KeyValuePair<string, string>(p.k, p.v.ToString()))));

        [Fact]
        public async Task FloorsBuildingsAndRescueDevicesByKind()
        {
            string name = "棟" + Guid.NewGuid().ToString("N")[..8];
            var (b, f1, f2) = await Building(name);

            var floors = (await Form("api/RescueDevice/GetFloorByBuild", ("Building", b)))["data"];
            Assert.Equal(new[] { "1F", "2F" }, floors.Select(x => (string)x["name"]));
            // BuildInfoList answers every building, with the guid as value, so this building is
            // picked out by value.
            Assert.Equal(name, (string)(await app.Post("api/RescueDevice/BuildInfoList", new { }))["data"].Single(x => (string)x["value"] == b)["name"]);

            var extinguishers = (await Form("api/RescueDevice/RescueDeviceTable", ("build", b), ("floors", f1), ("floors", f2), ("kind", 0)))["data"]["data"];
            Assert.Equal(new[] { "E-1", "E-2" }, extinguishers.Select(x => (string)x["rescue_device_id"]));
            var aeds = (await Form("api/RescueDevice/RescueDeviceTable", ("build", b), ("floors", f1), ("kind", 1)))["data"]["data"];
            Assert.Equal("服務台", (string)aeds.Single()["location"]);
        }

        [Fact]
        public async Task ExportExcelGivesTheBuildingsDevicesOfAKind()
        {
            var (b, _, _) = await Building("匯出棟");
            // The export request travels as URL-escaped JSON in the post query parameter.
            var post = Uri.EscapeDataString(JsonConvert.SerializeObject(new { build = b, kind = 0, buildname = "匯出棟" }));
            var response = await app.Request(HttpMethod.Get, "RescueDevice/ExportExcel?post=" + post);
            // The download name joins the building name and the kind's sheet name. It is read from
            // FileNameStar, the extended header field that carries non-ASCII names.
            Assert.Equal("匯出棟-滅火器.xlsx", response.Content.Headers.ContentDisposition.FileNameStar);

            var sheet = new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheet("滅火器");
            // LastRowNum 2 means a header row and two data rows, the kind 1 AED being left out.
            // Row 1 is the 1F extinguisher: floor, id and location.
            Assert.Equal(2, sheet.LastRowNum);
            Assert.Equal(new[] { "1F", "E-1", "大廳" }, Enumerable.Range(0, 3).Select(i => sheet.GetRow(1).GetCell(i).StringCellValue));
        }
    }
}
