/*
 * Covers the emergency device, contact and record endpoints. It seeds variables, buildings,
 * devices and events with random numbers and GUIDs, then checks the JSON answers. Var inserts a
 * variable row and returns its id, so tests can chain parents: a disaster value n, a grouping
 * under n, a layer-3 category under a layer-2 one. Form posts url-encoded pairs where a key may
 * repeat. The contact export test reads the generated PDF back through PdfText and the Excel file
 * through NPOI. It then checks which files the Clear endpoint removes.
 */
using FrontendWebApi.Models;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using NPOI.XSSF.UserModel;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class EmergencyTests
    {
        private readonly AppFixture app;
        public EmergencyTests(AppFixture app) => this.app = app;

        /// <summary>
        /// A random number from 100000 to 999999998, used both as the disaster's value and as a
        /// suffix that keeps names unique in the shared database.
        /// </summary>
        private static int N() => Random.Shared.Next(100000, 999999999);

        /// <summary>POST form fields; a key may repeat (lists).</summary>
        private Task<JToken> Form(string url, params (string k, object v)[] f) =>
            app.Send(url, new FormUrlEncodedContent(f.Select(p => new KeyValuePair<string, string>(p.k, p.v.ToString()))));

        /// <summary>
        /// The INSERT and SELECT LAST_INSERT_ID() run on one connection in one call, so the id
        /// returned is this row's. The value is stored as text and system_priority is always 1.
        /// </summary>
        private static async Task<int> Var(string type, string key, object value, int? parent = null) =>
            (await AppFixture.Query<int>("INSERT INTO variable (system_type, system_key, system_value, system_parent_id, system_priority) VALUES (@type, @key, @value, @parent, 1); SELECT LAST_INSERT_ID();",
                new { type, key, value = value.ToString(), parent })).Single();

        private static async Task<(string b, string f)> BuildingFloor(string name)
        {
            string b = G(), f = G();
            await AppFixture.Execute("INSERT INTO building (building_guid, full_name, ip_address, ip_port, priority, status, deleted) VALUES (@b, @name, '127.0.0.1', '80', 1, 0, 0)", new { b, name });
            await AppFixture.Execute("INSERT INTO floor (floor_guid, building_guid, full_name, priority, status, deleted) VALUES (@f, @b, '1F', 1, 0, 0)", new { f, b });
            return (b, f);
        }

        /// <summary>Text of a PDF's first page, its glyphs read back through each font's ToUnicode map.</summary>
        private static string PdfText(string file)
        {
            var reader = new PdfReader(file);
            var map = new Dictionary<int, char>();
            // Only fonts listed in the first page's resources are read.
            var fonts = reader.GetPageN(1).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Font);
            foreach (var key in fonts.Keys)
            {
                // Throws if a font has no ToUnicode entry.
                var cmap = (PrStream)PdfReader.GetPdfObject(fonts.GetAsDict(key).Get(PdfName.Tounicode));
                // Matches CMap range lines whose start and end codes are equal, so each match maps
                // one 4-hex-digit glyph code to one UTF-16 character, for example <0012> <0012>
                // <0041> maps 0x12 to 'A'.
                foreach (Match m in Regex.Matches(System.Text.Encoding.ASCII.GetString(PdfReader.GetStreamBytes(cmap)), @"<(\w{4})>\s*<\1>\s*<(\w{4})>"))
                    map[Convert.ToInt32(m.Groups[1].Value, 16)] = (char)Convert.ToInt32(m.Groups[2].Value, 16);
            }
            // Tokenizes the first page's content stream, one operator and its operands per Parse
            // call.
            var parser = new PdfContentParser(new PrTokeniser(reader.GetPageContent(1)));
            var text = new System.Text.StringBuilder();
            var ops = new List<PdfObject>();
            // Parse fills ops and returns it empty at the end of the stream. String operands,
            // including those inside TJ arrays, are read as big-endian two-byte codes. An unmapped
            // code appends '\0', and an odd trailing byte is skipped.
            while (parser.Parse(ops).Count > 0)
                foreach (var b in ops.SelectMany(o => o is PdfArray a ? a.ArrayList : new List<PdfObject> { o }).OfType<PdfString>().Select(s => s.GetBytes()))
                    for (int i = 0; i + 1 < b.Length; i += 2) text.Append(map.GetValueOrDefault(b[i] << 8 | b[i + 1]));
            // Closes the reader so the file is released before the test goes on to delete it.
            reader.Close();
            return text.ToString();
        }

        [Fact]
        public async Task PickListsGiveDisastersBuildingsWithFloorsAndGroupings()
        {
            // The number serves at once as the disaster's value and as the parent id of the
            // grouping below.
            int n = N();
            await Var("disaster", "災" + n, n);
            var (b, f) = await BuildingFloor("棟" + n);
            int grouping = await Var("grouping", "組" + n, 1, n);

            // Both routes are expected to give the same disaster list.
            foreach (var url in new[] { "api/DisasterList", "EmergencyContact/DisasterList" })
            {
                var list = await app.Post(url, new { });
                Assert.Equal("災" + n, (string)list["data"].Single(x => (string)x["value"] == n.ToString())["name"]);
            }
            var building = (await app.Post("api/BuildInfoList", new { }))["data"].Single(x => (string)x["building_guid"] == b);
            Assert.Equal("棟" + n, (string)building["building_name"]);
            Assert.Equal(f, (string)building["floors"].Single()["floor_guid"]);
            // Groupings are looked up by the parent id n.
            foreach (var url in new[] { "api/EmergencyDevice/GetGroupingList", "EmergencyContact/GetGroupingList" })
            {
                var group = (await Form(url, ("system_parent_id", n)))["data"].Single();
                Assert.Equal((grouping, "組" + n), ((int)group["id"], (string)group["name"]));
            }
        }

        [Fact]
        public async Task DevicesOfADisasterAndTheDeviceGroupTree()
        {
            int n = N();
            await Var("disaster", "災" + n, n);
            var (b, f) = await BuildingFloor("棟" + n);
            int layer2 = await Var("device_system_category_layer2", "空調" + n, "L2" + n);
            await Var("device_system_category_layer3", "風機" + n, "L3" + n, layer2);
            string d = G();
            await AppFixture.Execute("INSERT INTO device (device_guid, device_number, full_name, building_guid, floor_guid, device_system_category_layer3, deleted) VALUES (@d, @num, '風機一', @b, @f, @l3, 0)", new { d, num = "N" + n, b, f, l3 = "L3" + n });
            await AppFixture.Execute("INSERT INTO device_disaster (device_guid, device_system_value) VALUES (@d, @n)", new { d, n });
            await AppFixture.Execute("INSERT INTO device_group (device_disaster, device_building_guid, device_floor_guid, device_system_category_layer2, device_system_category_layer3, device_amount) VALUES (@n, @b, @f, @l2, @l3, 3)", new { n, b, f, l2 = "L2" + n, l3 = "L3" + n });

            // The form filters by disaster, building, floor and layer-3 value. The one device
            // matches through its device_disaster row and its category.
            var device = (await Form("api/EmergencyDevice", ("select_disasters", n), ("selectbuilding", b), ("select_Floors", f), ("select_Layer3", "L3" + n)))["data"].Single();
            // The building's ip and port are expected joined with a colon. The layer and disaster
            // names come from the variable rows.
            Assert.Equal(new[] { d, "N" + n, "棟" + n, "127.0.0.1:80", "空調" + n, "風機" + n, "災" + n, "1F" },
                new[] { "device_guid", "device_number", "building_name", "ip_address", "layer2_name", "layer3_name", "disaster_name", "floorname" }.Select(k => (string)device[k]));

            // The tree nests disaster, then buildings, floors, layer 2 and layer 3. Each level
            // below holds exactly one entry for this seed.
            var tree = (await app.Post("api/EmergencyDevice/GetDeviceGroup", new { }))["data"].Single(x => (string)x["value"] == n.ToString());
            var floor = tree["groupBuildings"].Single()["groupFloors"].Single();
            Assert.Equal(("災" + n, "1F"), ((string)tree["name"], (string)floor["name"]));
            var layer3 = floor["groupLayer2s"].Single()["groupLayer3s"].Single();
            Assert.Equal(("風機" + n, 3), ((string)layer3["name"], (int)layer3["device_amount"]));
        }

        [Fact]
        public async Task DeviceGroupTreeListsAGroupWhoseBuildingIsGone()
        {
            int n = N();
            await Var("disaster", "災" + n, n);
            // The building and floor GUIDs are fresh and match no rows.
            await AppFixture.Execute("INSERT INTO device_group (device_disaster, device_building_guid, device_floor_guid, device_system_category_layer2, device_system_category_layer3, device_amount) VALUES (@n, @b, @f, 'L2', 'L3', 1)", new { n, b = G(), f = G() });

            var answer = await app.Post("api/EmergencyDevice/GetDeviceGroup", new { });
            Assert.Equal("0000", (string)answer["code"]);
            var building = answer["data"].Single(x => (string)x["value"] == n.ToString())["groupBuildings"].Single();
            // The group is still listed, with a null name for its missing building.
            Assert.Equal(JTokenType.Null, building["name"].Type);
        }

        [Fact]
        public async Task OpeningADrillWritesTheEvent()
        {
            var (b, _) = await BuildingFloor("棟");
            string d = G();
            var opened = await Form("api/EmergencyDevice/SaveAndOpenSimulationExercise", ("disaster", 7), ("build", b), ("type", 1), ("device", d));
            Assert.Equal("0000", (string)opened["code"]);
            // Dapper fills the tuple from the columns in order, by position.
            var row = (await AppFixture.Query<(int, string, string, int)>("SELECT disaster, building_guid, device_guid, type FROM emergency_event WHERE emergency_event_guid = @g", new { g = (string)opened["data"] })).Single();
            Assert.Equal((7, b, d, 1), row);
        }

        [Fact]
        public async Task ChecklistOfAnEventRecordsEachStep()
        {
            int n = N();
            // The setting's parent is the disaster value n. The Verify child with value 1 shows up
            // as verify 1.
            int big = await Var("DisasterSetting", "通報" + n, "", n);
            await Var("Verify", "verify", 1, big);
            string step = G(), ev = G();
            await AppFixture.Execute("INSERT INTO emergency_setting (emergency_guid, big_setting, priority, full_name, set_doing, not_answer, deleted) VALUES (@step, @big, 1, '撥打119', '通報消防隊', 0, 0)", new { step, big });

            var bigs = (await Form("api/EmergencyDevice/GetBigsetting", ("disaster", n)))["data"].Single();
            Assert.Equal((big, "通報" + n, 1), ((int)bigs["id"], (string)bigs["name"], (int)bigs["verify"]));
            var setting = await Form("api/EmergencyDevice/GetEmergencySetting", ("selectsetting", big));
            Assert.Equal(("撥打119", "通報" + n), ((string)setting["data"].Single()["full_name"], (string)setting["data"].Single()["big_setting_name"]));

            (string, object)[] make = { ("emergency_guid", step), ("big_setting", big), ("step_setting", step), ("event_guid", ev), ("make_item", 1) };
            var item = (await Form("api/EmergencyDevice/GetContentAndMakeItem", make))["data"];
            Assert.Equal("通報消防隊", (string)item["set_doing"]);
            string itemGuid = (string)item["emergency_item_guid"];
            Assert.Equal(itemGuid, (string)(await Form("api/EmergencyDevice/GetContentAndMakeItem", make))["data"]["emergency_item_guid"]);

            // Choosing 1 with a reason is expected to leave the item with finished 2 and that
            // reason in the history.
            var next = await Form("api/EmergencyDevice/NextStep", ("eventguid", itemGuid), ("choose", 1), ("reason", "線路不通"));
            Assert.Equal("更新成功", (string)next["msg"]);
            var history = (await Form("api/EmergencyDevice/Dohistorytotable", ("eventguid", ev)))["apiResult"]["data"].Single();
            Assert.Equal((step, 2, "線路不通"), ((string)history["step_setting"], (int)history["finished"], (string)history["reason"]));
        }

        [Fact]
        public async Task SupervisorPasswordIsChecked()
        {
            string pass = "sup" + N();
            // Both the account and the password are the random string. The password column holds
            // its SHA-256 hash as the app computes it.
            await AppFixture.Execute("INSERT INTO userinfo (userinfo_guid, full_name, account, password, role_guid, email, phone, status, deleted) VALUES (@g, '主管', @pass, @hash, 'B0556AD7-C1E1-47A1-A1F1-802E22714B33', 'sup@example.com', '0', 1, 0)",
                new { g = G(), pass, hash = new EDFunction().GetSHA256Encryption(pass) });
            // Only the password is posted. A wrong one, with an extra character, answers false.
            Assert.True((bool)(await Form("api/EmergencyDevice/CheckVerifybool", ("pass", pass)))["data"]);
            Assert.False((bool)(await Form("api/EmergencyDevice/CheckVerifybool", ("pass", pass + "x")))["data"]);
        }

        [Fact]
        public async Task ContactsOfChosenGroupsAndTheirExports()
        {
            int n = N();
            int grouping = await Var("grouping", "搶救組" + n, 1, 1);
            await Var("department", "工務部" + n, n);
            // The second member is marked deleted, so each list below expects only the first.
            await AppFixture.Execute("INSERT INTO emergency_member (emergency_member_guid, `grouping`, full_name, department, phone, lineid, email, deleted) VALUES (@g, @grouping, '王大明', @n, '0912', 'wang', 'w@example.com', 0), (@g2, @grouping, '已刪除', @n, '0', '', '', 1)",
                new { g = G(), g2 = G(), grouping, n });

            var device = (await Form("api/EmergencyDevice/EmergencyContactTable", ("selectgroupidlist", grouping)))["apiResult"]["data"].Single();
            var contact = (await Form("api/EmergencyContact/EmergencyContactTable", ("selectgroupidlist", grouping)))["data"].Single();
            foreach (var row in new[] { device, contact })
            {
                Assert.Equal(new[] { "王大明", "搶救組" + n, "工務部" + n, "0912" }, new[] { "full_name", "groupingName", "departmentName", "phone" }.Select(k => (string)row[k]));
            }

            string dir = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "Excel");
            // Clears earlier exports so the files checked below are from this run.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            var pdf = (string)(await Form("api/EmergencyContact/PDF", ("groupidlist", grouping), ("disaster", "火災")))["data"];
            string pdfFile = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", pdf);
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdfFile), 0, 4));
            // The extracted text runs without spaces: the disaster-titled heading, the column
            // headers, then the one member's row.
            Assert.Contains("火災-聯絡清單組別姓名部門電話LINE ID電子信箱搶救組" + n + "王大明工務部" + n + "0912wangw@example.com", PdfText(pdfFile));

            var xlsx = (string)(await Form("api/EmergencyContact/Excel", ("groupidlist", grouping), ("disaster", "火災")))["data"];
            string xlsxFile = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", xlsx);
            using (var stream = File.OpenRead(xlsxFile))
            {
                var sheet = new XSSFWorkbook(stream).GetSheet("火災-聯絡清單");
                Assert.Equal(("王大明", "工務部" + n), (sheet.GetRow(1).GetCell(1).StringCellValue, sheet.GetRow(1).GetCell(2).StringCellValue));
                // Row 0 holds the headers and row 1 the one member, so row 2 must not exist.
                Assert.Null(sheet.GetRow(2));
            }

            string outside = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "keep" + n + ".txt");
            File.WriteAllText(outside, "x");
            // The third path climbs out of the Excel folder. Clear still answers 0000, but the
            // file outside that folder must survive while the two exports are removed.
            foreach (var path in new[] { pdf, xlsx, "Excel/../keep" + n + ".txt" })
            {
                Assert.Equal("0000", (string)(await Form("api/EmergencyContact/Clear", ("post", path)))["code"]);
            }
            Assert.False(File.Exists(pdfFile) || File.Exists(xlsxFile));
            Assert.True(File.Exists(outside));
            File.Delete(outside);
        }

        [Fact]
        public async Task PastEventsAndTheirItems()
        {
            int n = N();
            await Var("disaster", "災" + n, n);
            var (b, _) = await BuildingFloor("棟" + n);
            string d = G(), ev = G(), old = G();
            await AppFixture.Execute("INSERT INTO device (device_guid, device_number, full_name, building_guid, deleted) VALUES (@d, @num, '感知器', @b, 0)", new { d, num = "S" + n, b });
            // Two events for the same device: a type 1 event inside the date range queried below,
            // and a type 0 event outside it.
            await AppFixture.Execute("INSERT INTO emergency_event (emergency_event_guid, disaster, building_guid, device_guid, type, created_at, deleted) VALUES (@ev, @n, @b, @d, 1, '2024-03-05 10:00:00', 0), (@old, @n, @b, @d, 0, '2024-02-01 10:00:00', 0)", new { ev, old, n, b, d });
            await AppFixture.Execute("INSERT INTO emergency_item (emergency_item_guid, event_guid, big_setting, step_setting, finished, reason, created_at) VALUES (@g, @ev, '1', 's1', 1, NULL, '2024-03-05 10:01:00'), (@g2, @ev, '1', 's2', 2, '無人', '2024-03-05 10:02:00')", new { g = G(), g2 = G(), ev });

            var building = (await app.Post("api/EmergencyRecord/BuildInfoList", new { }))["data"].Single(x => (string)x["value"] == b);
            Assert.Equal("棟" + n, (string)building["name"]);

            // With type 2 and the date range, only the type 1 event inside the range is expected.
            var events = (await Form("api/EmergencyRecord/EmergencyRecordTable", ("selectaDisaster", n), ("selectaBuild", b), ("selectaType", 2), ("dateranger", "2024/03/01 - 2024/03/31")))["data"].Single();
            Assert.Equal(new[] { ev, "災" + n, "S" + n, "棟" + n, "2024-03-05 10:00:00" },
                new[] { "emergency_event_guid", "disaster_name", "device_name", "building_name", "created_at" }.Select(k => (string)events[k]));
            // Without a date range, type 0 finds the other event.
            Assert.Equal(old, (string)(await Form("api/EmergencyRecord/EmergencyRecordTable", ("selectaDisaster", n), ("selectaBuild", b), ("selectaType", 0)))["data"].Single()["emergency_event_guid"]);

            var items = (await Form("api/EmergencyRecord/EmergencyItemTable", ("event_guid", ev)))["data"];
            // Items come back newest first, so s2 comes before s1 and carries its reason.
            Assert.Equal(new[] { "s2", "s1" }, items.Select(x => (string)x["step_setting"]));
            Assert.Equal("無人", (string)items[0]["reason"]);
        }
    }
}
