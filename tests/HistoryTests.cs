/*
 * Exercises the history endpoints against seeded building, floor, system, device and point rows.
 * It covers the pickers and filter panel that list what the admin role may see, raw history
 * fetched per point, saved device sets, and Excel export. Seed builds one complete device tree and
 * grants its sub system to AdminRole through auth_page and role_auth, so each test can pick out
 * its own rows. JSON routes are called through Post and form-bound routes through PostForm with
 * Form's key/value pairs, matching how each action binds its input. The raw-data tests expect
 * fixed values for the given points and dates.
 */
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class HistoryTests
    {
        private readonly AppFixture app;
        public HistoryTests(AppFixture app) => this.app = app;


        /// <summary>
        /// Keys of one seeded device tree; Tag is the building tag and Number the device number.
        /// </summary>
        private record Seeded(string Building, string Tag, string Floor, string Main, string Sub, string Device, string Number);

        /// <summary>
        /// A building with a floor, a main and a sub system, one device numbered `number` (its parts [2] and [3] are the
        /// system and name tags) and its history points, all shown to the admin's role.
        /// </summary>
        private static async Task<Seeded> Seed(string number, params string[] points)
        {
            // The device number is split on underscores, so it needs at least four parts: with
            // "H_B1_ME_PUMP_B1F_001", parts[2] is ME and parts[3] is PUMP.
            var parts = number.Split('_');
            var s = new Seeded(G(), "T" + G()[..8], G(), G(), G(), G(), number);
            // The tags the endpoints match on are set here. Main and sub tags are M and S plus
            // their guids, and the device's system and name tags come from the number, so the
            // device_item rows below join to it.
            await AppFixture.Execute(@"
                INSERT INTO building (building_guid, building_tag, full_name) VALUES (@Building, @Tag, CONCAT('棟', @Tag));
                INSERT INTO floor (floor_guid, building_guid, full_name) VALUES (@Floor, @Building, 'B1F');
                INSERT INTO main_system (main_system_guid, main_system_tag, full_name) VALUES (@Main, CONCAT('M', @Main), '機電');
                INSERT INTO sub_system (sub_system_guid, main_system_guid, sub_system_tag, full_name) VALUES (@Sub, @Main, CONCAT('S', @Sub), '泵浦');
                INSERT INTO device (device_guid, building_guid, main_system_guid, sub_system_guid, floor_guid, device_number, full_name,
                    device_building_tag, device_system_tag, device_name_tag, device_serial_tag) VALUES (@Device, @Building, @Main, @Sub, @Floor, @Number, CONCAT('設備 ', @Number), @Tag, @sys, @name, '001');
                INSERT INTO auth_page (AuthCode, building_guid, ShowView) VALUES (@Sub, @Building, @Sub);
                INSERT INTO role_auth (role_guid, AuthCode) VALUES (@role, @Sub);",
                new { s.Building, s.Tag, s.Floor, s.Main, s.Sub, s.Device, s.Number, sys = parts[2], name = parts[3], role = AdminRole });
            // One device_item row is written per point, each with unit kW and is_show_history set,
            // and named "點位 " plus the point.
            foreach (var point in points)
            {
                await AppFixture.Execute(@"INSERT INTO device_item (device_system_tag, device_name_tag, sub_system_guid, full_name, points, unit, is_show_history)
                    VALUES (@sys, @name, @Sub, CONCAT('點位 ', @point), @point, 'kW', 1)", new { sys = parts[2], name = parts[3], s.Sub, point });
            }
            return s;
        }

        [Fact]
        public async Task PickersAnswerTheSystemsDevicesAndPointsTheUserMaySee()
        {
            var n = G()[..6];
            // Its system and name tags become M and S plus n, the values the layer2 and layer3
            // category rows below carry, and GetMainSub is expected to list the sub tag S plus n
            // with this device.
            var s = await Seed($"H_B1_M{n}_S{n}_B1F_001", "ER");
            var layer2 = await AppFixture.Query<int>("INSERT INTO variable (system_type, system_key, system_value) VALUES ('device_system_category_layer2', '機電', @v) RETURNING id", new { v = "M" + n });
            var layer3 = await AppFixture.Query<int>("INSERT INTO variable (system_type, system_key, system_value, system_parent_id) VALUES ('device_system_category_layer3', '泵浦', @v, @p) RETURNING id", new { v = "S" + n, p = layer2[0] });
            // A second auth page grants the layer3 row's id as its view for this building tag,
            // which the GetMainSub assertions rely on.
            await AppFixture.Execute("INSERT INTO auth_page (AuthCode, building_tag, ShowView) VALUES (@code, @Tag, @view); INSERT INTO role_auth (role_guid, AuthCode) VALUES (@role, @code)",
                new { code = "P" + n, s.Tag, view = layer3[0].ToString(), role = AdminRole });

            var mainSub = await app.Post("api/History/GetMainSub", new { building_tag = s.Tag });
            Assert.Equal("0000", (string)mainSub["code"]);
            Assert.Equal(s.Building, (string)mainSub["data"]["history_Builds"].Single()["building_guid"]);
            var main = mainSub["data"]["history_Main_Systems"].Single(m => (string)m["main_system_tag"] == "M" + n);
            var sub = main["history_Sub_systems"].Single();
            Assert.Equal(("S" + n, s.Number), ((string)sub["sub_system_tag"], (string)sub["device"].Single()["device_number"]));
            // An empty building tag is answered with 0002.
            Assert.Equal("0002", (string)(await app.Post("api/History/GetMainSub", new { building_tag = "" }))["code"]);

            var points = await app.Post("api/History/GetDevPoi", new { device_number = s.Number });
            Assert.Equal("ER", (string)points["data"].Single()["points"]);

            // Form-bound list keys use index syntax such as SelectBuildings[0] for the model
            // binder.
            var devices = await app.PostForm("api/History/GetDevice", Form("SelectBuildings[0]", s.Building, "Device_name", s.Number));
            Assert.Equal((s.Device, "泵浦"), ((string)devices["data"].Single()["device_guid"], (string)devices["data"].Single()["sub_name"]));

            var items = await app.PostForm("api/History/LookRealTime", Form("select_data[0].device_number", s.Number));
            Assert.Equal(("點位 ER", "kW"), ((string)items["data"].Single()["item_name"], (string)items["data"].Single()["unit"]));

            // The panel is asked for the admin account; its main and sub systems carry the seeded
            // M and S plus guid tags, not the category rows' values.
            var panel = await app.PostForm("api/History/GetHistoryFilterPanel", Form("Account", "admin"));
            Assert.Equal("B1F", (string)panel["data"]["history_Builds"].Single(b => (string)b["building_guid"] == s.Building)["history_Floors"].Single()["full_name"]);
            var panelMain = panel["data"]["history_Main_Systems"].Single(m => (string)m["main_system_tag"] == "M" + s.Main);
            Assert.Equal(("S" + s.Sub, "泵浦"), ((string)panelMain["history_Sub_systems"].Single()["sub_system_tag"], (string)panelMain["history_Sub_systems"].Single()["full_name"]));
        }

        [Fact]
        public async Task FilterPanelShowsTheSignedInUsersBuildingsNotTheAccountSent()
        {
            var n = G()[..6];
            var mine = await Seed($"H_B1_F{n}_P{n}_B1F_001");
            var building = G();
            // A second building is visible only to a new role held by a new account, and the panel
            // must not show it even when that account is sent.
            var other = new { Building = building, Role = G(), Account = "u" + G()[..8] };
            await AppFixture.Execute(@"
                INSERT INTO building (building_guid, building_tag, full_name) VALUES (@Building, 'OTHER', '他棟');
                INSERT INTO floor (floor_guid, building_guid, full_name) VALUES (UUID(), @Building, '1F');
                INSERT INTO userinfo (userinfo_guid, account, role_guid) VALUES (UUID(), @Account, @Role);
                INSERT INTO auth_page (AuthCode, building_guid, ShowView) VALUES (@Role, @Building, @Role);
                INSERT INTO role_auth (role_guid, AuthCode) VALUES (@Role, @Role);", other);

            var panel = await app.PostForm("api/History/GetHistoryFilterPanel", Form("Account", other.Account));
            Assert.Equal("0000", (string)panel["code"]);
            // The signed-in admin's seeded building appears although another account was sent.
            Assert.Contains(panel["data"]["history_Builds"], b => (string)b["building_guid"] == mine.Building);
            Assert.DoesNotContain(panel["data"]["history_Builds"], b => (string)b["building_guid"] == building);
        }

        [Fact]
        public async Task HistoryRawDataAsksTheStationForEachPoint()
        {
            // The device number and points here are fixed, because the expected records below
            // belong to them.
            await Seed("H_B1_ME_PUMP_B1F_001", "ER", "SP");

            // ER has two records on Jan 1-2, SP exactly one
            var history = await app.PostForm("api/History/GetHistoryRawData", Form("Start_timstamp", "2024-01-01", "End_timstamp", "2024-01-02",
                "HistoryItems[0].Device_number_point", "H_B1_ME_PUMP_B1F_001:ER", "HistoryItems[1].Device_number_point", "H_B1_ME_PUMP_B1F_001:SP"));
            Assert.Equal("0000", (string)history["code"]);
            // The expected list puts ER's two records before SP's one, each rendered as point,
            // value and timestamp text, so the value 13 prints without decimals.
            Assert.Equal(new[] { "ER 12.5 2024-01-01 00:15:00", "ER 13 2024-01-01 00:30:00", "SP 50 2024-01-01 12:00:00" },
                history["data"].Select(r => $"{r["points"]} {r["value"]} {r["timestamp"]}"));
            // Each row also carries the sub system, item name and unit joined in from the seeded
            // tables.
            Assert.Equal(("泵浦", "點位 ER", "kW"), ((string)history["data"][0]["sub_system_name"], (string)history["data"][0]["item_name"], (string)history["data"][0]["unit"]));

            var unknown = await app.PostForm("api/History/GetHistoryRawData", Form("Start_timstamp", "2024-01-01", "End_timstamp", "2024-01-02",
                "HistoryItems[0].Device_number_point", "H_B1_ME_PUMP_B1F_001:XX"));
            // An unknown point XX fails the whole call with code 9998, and msg gives the device
            // and point joined by an underscore instead of the colon.
            Assert.Equal(("9998", "H_B1_ME_PUMP_B1F_001_XX"), ((string)unknown["code"], (string)unknown["msg"]));
        }

        [Fact]
        public async Task HistoryOfAPointWithoutItsItemRowIsStillAnswered()
        {
            // no device_item row for the meter's KW point
            var history = await app.PostForm("api/History/GetHistoryRawData", Form("Start_timstamp", "2024-01-02", "End_timstamp", "2024-01-02",
                "HistoryItems[0].Device_number_point", "H_B1_EE_METER_B1F_001:KW"));
            Assert.Equal("0000", (string)history["code"]);
            // Rows still come back with device number, point, value and time, even though no
            // seeded row supplies the item's name or unit.
            Assert.Equal(new[] { "H_B1_EE_METER_B1F_001 KW 101.25 2024-01-02 00:00:00", "H_B1_EE_METER_B1F_001 KW 99.75 2024-01-02 01:00:00" },
                history["data"].Select(r => $"{r["device_number"]} {r["points"]} {r["value"]} {r["timestamp"]}"));
        }

        [Fact]
        public async Task SavedDeviceSetsAreAddedReplacedRenamedAndDeleted()
        {
            var n = G()[..6];
            var s = await Seed($"H_B1_C{n}_D{n}_B1F_001");
            var other = G();
            // A second device in the same building and systems is added, to replace the set's only
            // member later.
            await AppFixture.Execute("INSERT INTO device (device_guid, building_guid, main_system_guid, sub_system_guid, device_number, full_name) VALUES (@other, @Building, @Main, @Sub, 'X2', '設備 X2')",
                new { other, s.Building, s.Main, s.Sub });
            async Task<JToken> List() => (await app.PostForm("api/History/RealTimeCombination", Form("building_guid", s.Building)))["data"];

            // Save_type 1 creates a set named 組合一 with one device.
            var add = await app.PostForm("api/History/SaveRealTimeCombination", Form("Save_type", "1", "Building_guid", s.Building, "Full_name", "組合一", "Details[0].Device_guid", s.Device));
            Assert.Equal("0000", (string)add["code"]);
            var set = (await List()).Single();
            var guid = (string)set["combination_guid"];
            Assert.Equal(("組合一", s.Number), ((string)set["combination_full_name"], (string)set["details"].Single()["device_number"]));

            // Save_type 2 rewrites an existing set's details; afterwards only the other device is
            // listed, so the first was removed rather than kept alongside.
            await app.PostForm("api/History/SaveRealTimeCombination", Form("Save_type", "2", "Combination_guid", guid, "Details[0].Device_guid", other));
            Assert.Equal(other, (string)(await List()).Single()["details"].Single()["device_guid"]);

            Assert.Equal("0000", (string)(await app.PostForm("api/History/EditRealTimeCombination", Form("Combination_guid", guid, "Full_name", "組合二")))["code"]);
            Assert.Equal("組合二", (string)(await List()).Single()["combination_full_name"]);
            // Renaming an unknown set guid answers 9996.
            Assert.Equal("9996", (string)(await app.PostForm("api/History/EditRealTimeCombination", Form("Combination_guid", G(), "Full_name", "x")))["code"]);

            // Delete takes the guid from the query string with an empty form body.
            Assert.Equal("0000", (string)(await app.PostForm("api/History/DeleteRealTimeCombination?guid=" + guid, Form()))["code"]);
            Assert.Empty(await List());
        }

        [Fact]
        public async Task HistoryExportWritesTheRowsToExcel()
        {
            var export = await app.Post("History/OpeExportExcel", new[]
            {
                new { deviceName = "P1", value = 12.5, timestamp = "2024-02-01T10:05:00", starttime = "2024-02-01T00:00:00", dateType = "day", type = "ME" },
            });
            // The reply's data is a path relative to wwwroot/excel, which the next line opens.
            Assert.Equal("history/歷史資料_2024-02-01.xlsx", (string)export["data"]);
            using var file = File.OpenRead(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "excel", (string)export["data"]));
            var sheet = new XSSFWorkbook(file).GetSheetAt(0);
            Assert.Equal(new[] { "類別", "設備名稱", "數值", "記錄時間" }, sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
            // The second row holds type, device name, value and timestamp in the header row's
            // order, with the ISO T replaced by a space.
            Assert.Equal(new[] { "ME", "P1", "12.5", "2024-02-01 10:05:00" }, sheet.GetRow(1).Cells.Select(c => c.ToString()));
        }
    }
}
