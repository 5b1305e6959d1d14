/*
 * Runs the alarm, live-value, dashboard and alert APIs end to end. Each test writes its own rows
 * into the database through AppFixture, calls the app over HTTP, and checks the JSON or the Excel
 * file returned. Seed creates a building whose menu and role grants make it visible to AdminRole
 * and puts one device in it. Alarm adds a station alarm record for that device with its class,
 * source path and msgText facet. Results are picked out by seeded identifiers or compared as
 * differences, because the tests share one database.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    /// <summary>
    /// Tests in the app collection share one AppFixture, and xUnit runs them one after another
    /// rather than in parallel.
    /// </summary>
    [Collection("app")]
    public class AlarmTests
    {
        /// <summary>
        /// Milliseconds since the epoch. Every seeded alarm gets this as its timestamp, and Jan1At8
        /// + 60000 marks a return to normal one minute later.
        /// </summary>
        private const long Jan1At8 = 1704067200000; // 2024-01-01 08:00:00 +08:00
        /// <summary>
        /// The msgText facet value in the station's stored form. The assertions expect the API to
        /// show it as 設備異常.
        /// </summary>
        private const string Fault = "s:$u8a2d$u5099$u7570$u5e38"; // 設備異常
        private readonly AppFixture app;
        public AlarmTests(AppFixture app) => this.app = app;


        private record Seeded(string Building, string Main, string Sub, string Number);

        /// <summary>
        /// A building with a main and a sub system in its menu, shown to the admin's role, and one device in them.
        /// </summary>
        private static async Task<Seeded> Seed()
        {
            var s = new Seeded(G(), G(), G(), "AL" + G()[..8].ToUpper() + "_B1_ME_PUMP");
            // building_menu ties the three rows together. auth_page plus role_auth grant the sub
            // system's AuthCode to AdminRole, and that grant is what puts the building into the
            // admin's filter panel.
            await AppFixture.Execute(@"
                INSERT INTO building (building_guid, full_name) VALUES (@Building, '告警棟');
                INSERT INTO main_system (main_system_guid, full_name) VALUES (@Main, '機電');
                INSERT INTO sub_system (sub_system_guid, main_system_guid, full_name) VALUES (@Sub, @Main, '泵浦');
                INSERT INTO building_menu (building_guid, main_system_guid, sub_system_guid) VALUES (@Building, @Main, @Sub);
                INSERT INTO auth_page (AuthCode, building_guid, ShowView) VALUES (@Sub, @Building, @Sub);
                INSERT INTO role_auth (role_guid, AuthCode) VALUES (@role, @Sub);
                INSERT INTO device (device_guid, building_guid, main_system_guid, sub_system_guid, device_number, full_name)
                    VALUES (UUID(), @Building, @Main, @Sub, @Number, '冰水泵');", new { s.Building, s.Main, s.Sub, s.Number, role = AdminRole });
            return s;
        }

        /// <summary>
        /// A station alarm record on point ER of the device, as the station's alarm database holds it.
        /// </summary>
        private static async Task Alarm(string number, string uuid, long normalTime, int sourceState)
        {
            // Each call adds its own class, record, source and ordering rows, chaining their ids
            // through RETURNING. normalTime 0 leaves the alarm open.
            var cls = (await AppFixture.Query<int>("INSERT INTO alarmorion_orionalarmclass (alarmClass) VALUES ('High') RETURNING id")).Single();
            var record = (await AppFixture.Query<int>(@"INSERT INTO alarmorion_orionalarmrecord (timestamp, uuid, sourceState, alarmClass, priority, normalTime)
                VALUES (@Jan1At8, @uuid, @sourceState, @cls, 1, @normalTime) RETURNING id", new { Jan1At8, uuid, sourceState, cls, normalTime })).Single();
            // The device number and point ER sit inside the source path, and the assertions expect
            // device_number and device_point to be read back from it.
            var source = (await AppFixture.Query<int>("INSERT INTO alarmorion_orionalarmsource (source) VALUES (@path) RETURNING id",
                new { path = $"local:|station:|slot:/Drivers/Bacnet/{number}/ER/alarmExt" })).Single();
            // The msgText facet name is inserted only once however many alarms are seeded, and
            // MIN(id) picks that single row for the value.
            await AppFixture.Execute(@"INSERT INTO alarmorion_orionalarmsourceorder (alarm, alarmSource) VALUES (@record, @source);
                INSERT INTO alarmorion_orionalarmfacetname (facetName) SELECT 'msgText' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM alarmorion_orionalarmfacetname WHERE facetName = 'msgText');
                INSERT INTO alarmorion_orionalarmfacetvalue (alarm, facetName, value) SELECT @record, MIN(id), @Fault FROM alarmorion_orionalarmfacetname WHERE facetName = 'msgText';",
                new { record, source, Fault });
        }

        [Fact]
        public async Task AlarmRecordsAreListedFilteredAndExported()
        {
            var s = await Seed();
            await Alarm(s.Number, G(), 0, 1);
            await Alarm(s.Number, G(), Jan1At8 + 60000, 0); // back to normal and acknowledged

            var panel = await app.Post("api/AlarmRecord/GetAlarmRecordFilterPanel?account=admin", new { });
            var building = panel["data"].Single(b => (string)b["building_guid"] == s.Building);
            Assert.Equal(("告警棟", s.Main, "機電"), ((string)building["building_name"], (string)building["mainSystemPanels"].Single()["main_system_guid"], (string)building["mainSystemPanels"].Single()["main_system_name"]));

            // The filter uses a January window, the seeded building, one main system and IsSolve =
            // IsAck = 1. Of the two alarms, only the one with normalTime 0 is expected back, so
            // normal_timestamp is empty and leaves a double space in the joined string.
            var filter = Form("StartTimestamp", "2024-01-01 00:00:00", "EndTimestamp", "2024-01-31 23:59:59", "Building_guid", s.Building, "Main_system_guids[0]", s.Main, "IsSolve", "1", "IsAck", "1");
            var records = await app.PostForm("api/AlarmRecord/GetAllAlarmRecord", filter);
            Assert.Equal("0000", (string)records["code"]);
            var record = records["data"].Single();
            Assert.Equal($"{s.Number} 冰水泵 ER 設備異常 2024-01-01 08:00:00  unack High",
                $"{record["device_number"]} {record["device_name"]} {record["device_point"]} {record["msgText"]} {record["alarm_timestamp"]} {record["normal_timestamp"]} {record["ackText"]} {record["alarm_className"]}");

            var excel = await app.PostForm("api/AlarmRecord/GetAllAlarmRecordExcel", filter);
            // The export answers with a path under wwwroot. Row 1 is the first data row below the
            // header, and cells 0, 4 and 7 hold the number, the message and the ack text.
            using var file = File.OpenRead(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", (string)excel["data"]));
            var row = new XSSFWorkbook(file).GetSheetAt(0).GetRow(1);
            Assert.Equal((s.Number, "設備異常", "unack"), (row.GetCell(0).StringCellValue, row.GetCell(4).StringCellValue, row.GetCell(7).StringCellValue));
        }

        [Fact]
        public async Task AlarmFilterPanelIsTheSignedInUsers()
        {
            var s = await Seed();
            // The seeded building appears even with account=nobody, so the panel is expected to
            // follow the signed-in user rather than the account value.
            var panel = await app.Post("api/AlarmRecord/GetAlarmRecordFilterPanel?account=nobody", new { });
            Assert.Contains(panel["data"], b => (string)b["building_guid"] == s.Building);
        }

        [Fact]
        public async Task LiveValuesAndDevicesInAlarmAreListed()
        {
            var s = await Seed();
            // P1 has an analog ER and a boolean ST, while P2 has only ER. In the alarm table P1 is
            // offnormal and P2 is normal.
            await AppFixture.Execute(@"INSERT INTO ontime_device_rawdata (building_guid, main_system_guid, sub_system_guid, device_number, name, value, is_bool) VALUES
                (@Building, @Main, @Sub, 'P1', 'ER', '12.5', 0), (@Building, @Main, @Sub, 'P2', 'ER', '3', 0), (@Building, @Main, @Sub, 'P1', 'ST', '1', 1);
                INSERT INTO ontime_alarm_device_rawdata (building_guid, main_system_guid, sub_system_guid, device_number, source_state) VALUES
                (@Building, @Main, @Sub, 'P1', 'offnormal'), (@Building, @Main, @Sub, 'P2', 'normal')", s);

            var live = await app.PostForm("api/OntimeRawData/GetAllRawData", Form("building_guid", s.Building, "main_system_guid", s.Main, "sub_system_guid", s.Sub));
            // Expected one entry per device, P1 then P2, each with its points in insert order and
            // boolean points marked (bool).
            Assert.Equal(new[] { "P1 ER=12.5 ST=1(bool)", "P2 ER=3" },
                live["data"].Select(d => d["device_number"] + string.Concat(d["points"].Select(p => $" {p["name"]}={p["value"]}" + ((int)p["is_bool"] == 1 ? "(bool)" : "")))));

            var alarms = await app.PostForm("api/OntimeAlarmRawData/GetAllRawData", Form());
            // The empty form lists alarms from every building, so the seeded one is picked out,
            // and only the offnormal P1 should be in it.
            Assert.Equal("P1", (string)alarms["data"].Single(a => (string)a["building_guid"] == s.Building)["device_number"]);
        }

        [Fact]
        public async Task DashboardCountsWorkOrdersAndShowsOpenAlarms()
        {
            async Task<int[]> Counts()
            {
                var d = (await app.Post("Dashboard/DashAlert", new { }))["data"];
                return new[] { (int)d["doneCnt"], (int)d["notDoneCnt"], (int)d["dispatchCnt"], (int)d["notDispatchCnt"] };
            }
            var before = await Counts();
            // Among D1 to D5, D1 and D3 have a worker and the other three have none. D6 is deleted
            // and counted nowhere. The deltas 2, 3, 2, 3 fit status 2 (D4, D5) counted as done and
            // statuses 0, 1 and 3 as not done.
            await AppFixture.Execute(@"INSERT INTO operation_record (formId, status, work_person_id, deleted) VALUES
                ('D1', 1, @u, 0), ('D2', 3, NULL, 0), ('D3', 0, @u, 0), ('D4', 2, NULL, 0), ('D5', 2, NULL, 0), ('D6', 1, @u, 1)", new { u = G() });
            // Compared as differences from before, since the shared database may already hold work
            // orders.
            Assert.Equal(new[] { 2, 3, 2, 3 }, (await Counts()).Zip(before, (a, b) => a - b));

            var s = await Seed();
            string open = G(), closed = G();
            await Alarm(s.Number, open, 0, 1);
            await Alarm(s.Number, closed, Jan1At8 + 60000, 0);
            var card = await app.Post("api/AlarmCard", new { });
            Assert.Equal("0000", (string)card["code"]);
            var alarm = card["data"].Single(a => (string)a["uuid"] == open);
            Assert.Equal(("冰水泵", "設備異常", "High", new DateTime(2024, 1, 1, 8, 0, 0)),
                ((string)alarm["device_name"], (string)alarm["errMsg"], (string)alarm["alarmClass_txt"], (DateTime)alarm["timestamp"]));
            // The alarm that returned to normal a minute later must not be on the card.
            Assert.DoesNotContain(card["data"], a => (string)a["uuid"] == closed);
        }

        [Fact]
        public async Task AlertsAreExportedWithTheirWorkOrderNumbers()
        {
            var uuid = G();
            var formId = "op" + uuid[..8];
            // A work order whose error_code is the alarm uuid, so AlertList can answer with its
            // formId.
            await AppFixture.Execute("INSERT INTO operation_record (formId, error_code) VALUES (@formId, @uuid)", new { formId, uuid });

            var found = await app.Post("Alert/AlertList", new { uuid });
            Assert.Equal(("0000", formId), ((string)found["code"], (string)found["data"]));

            var alerts = new[] { new { buildingFloorName = "告警棟-B1F", uuid, alarmClass = "High", msgText = "設備異常", sourceName_zh = "冰水泵", ackState = "Unacked", timestamp = "2024-01-01T08:00:00" } };
            // Sent as a raw request because the answer is an xlsx stream rather than JSON.
            var response = await app.Request(HttpMethod.Post, "Alert/OpeExportExcel", new StringContent(JsonConvert.SerializeObject(alerts), Encoding.UTF8, "application/json"));
            var row = new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0).GetRow(1);
            // The ISO timestamp comes back as yyyy-MM-dd HH:mm:ss and Unacked as 未確認. formId is
            // filled in from the work order found by uuid.
            Assert.Equal(new[] { "告警棟-B1F", uuid, "2024-01-01 08:00:00", "High", "冰水泵", "設備異常", "未確認", formId }, row.Cells.Select(c => c.StringCellValue));
        }
    }
}
