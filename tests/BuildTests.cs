/*
 * Covers the building, menu, floor and device endpoints end to end against the live database. Each
 * test seeds its own rows under fresh random tags and GUIDs through Seed, and optionally gives the
 * admin role a page through Grant. It then calls the API as the signed-in admin and checks the
 * JSON it returns. The tests pick their rows out of shared lists with Find, so rows from other
 * tests or earlier runs don't disturb them.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    /// <summary>
    /// BuildController and DeviceManageController: buildings, floors, menus, devices, alarms, renaming.
    /// </summary>
    [Collection("app")]
    public class BuildTests
    {
        /// <summary>
        /// The shared fixture from the "app" collection, with its logged-in client.
        /// </summary>
        private readonly AppFixture app;
        public BuildTests(AppFixture app) => this.app = app;

        private record World(string B, string BTag, string Main, string Sub, string MainGuid, string SubGuid,
            string F1, string F2, string Dev, string DevNo, string Node);

        private static string NewGuid() => Guid.NewGuid().ToString();
        /// <summary>
        /// Gives a short tag: "t" followed by the first 10 hex digits of a new GUID, for example
        /// "t3f9a0c12de".
        /// </summary>
        private static string NewTag() => "t" + Guid.NewGuid().ToString("N")[..10];

        /// <summary>A building with floors 1F/2F, a system and sub-system on its menu, one device on 1F with a node.</summary>
        private static async Task<World> Seed()
        {
            // The same tag serves as the building tag and as the device number prefix, so the
            // device number reads like BTag_1F_CO.
            var tag = NewTag();
            // The positional arguments follow the record's parameter order, so DevNo is tag +
            // "_1F_CO" and Node is the last GUID.
            var w = new World(NewGuid(), tag, NewTag(), NewTag(), NewGuid(), NewGuid(), NewGuid(), NewGuid(), NewGuid(), tag + "_1F_CO", NewGuid());
            // The menu row's icon_click_url holds the [tag_name] placeholder that the device
            // endpoint is expected to fill in. The device_kind and device_item rows share the
            // building, system and name tags with the device, so its image and items join to it.
            await AppFixture.Execute(@"
                INSERT INTO building (building_guid, building_tag, full_name, ip_address, ip_port, urn_3D) VALUES (@B, @BTag, '本館', @BTag, '8080', 'urn:b');
                INSERT INTO floor (floor_guid, building_guid, building_tag, full_name, InitMapName, floor_map_name, priority) VALUES
                    (@F1, @B, @BTag, '1F', 'map1', 'svg1', 1), (@F2, @B, @BTag, '2F', 'map2', 'svg2', 2);
                INSERT INTO main_system (main_system_guid, main_system_tag, full_name, code, priority) VALUES (@MainGuid, @Main, '電力', 'E', 1);
                INSERT INTO sub_system (sub_system_guid, main_system_guid, sub_system_tag, full_name, priority) VALUES (@SubGuid, @MainGuid, @Sub, '電表', 7);
                INSERT INTO building_menu (building_guid, main_system_guid, sub_system_guid, building_tag, main_system_tag, sub_system_tag,
                    device_building_tag, device_system_tag, icon_click, icon_click_url, system_url) VALUES
                    (@B, @MainGuid, @SubGuid, @BTag, @Main, @Sub, @BTag, @Main, 1, 'dev?n=[tag_name]', 'sys.html');
                INSERT INTO sub_system_floor (building_guid, building_tag, main_system_guid, main_system_tag, sub_system_guid, sub_system_tag, floor_guid, floor_tag) VALUES
                    (@B, @BTag, @MainGuid, @Main, @SubGuid, @Sub, @F1, '1F'), (@B, @BTag, @MainGuid, @Main, @SubGuid, @Sub, @F2, '2F');
                INSERT INTO device (device_guid, building_guid, main_system_guid, sub_system_guid, floor_guid, device_number, full_name, device_area_tag,
                    device_building_tag, device_system_tag, device_floor_tag, device_name_tag, device_coordinate, device_coordinate_3d, forge_dbid, status) VALUES
                    (@Dev, @B, @MainGuid, @SubGuid, @F1, @DevNo, '電表一', 'A1', @BTag, @Main, '1F', @Sub, '10,20', '1,2,3', 42, 1);
                INSERT INTO device_node (device_node_guid, device_guid, full_name, device_node_coordinate, priority) VALUES (@Node, @Dev, '節點一', '5,5', 1);
                INSERT INTO device_kind (device_building_tag, device_system_tag, device_name_tag, device_image, device_normal_color) VALUES (@BTag, @Main, @Sub, 'meter.png', '#0f0');
                INSERT INTO device_item (device_system_tag, device_name_tag, full_name, points, unit, is_show, is_show_riserDiagram) VALUES (@Main, @Sub, '電壓', 'V', 'V', 1, 1);", w);
            return w;
        }

        /// <summary>Gives the admin's role an auth_page of the building showing showView.</summary>
        private static async Task Grant(string building_guid, string showView, string subName = null)
        {
            // Gives a unique AuthCode, so each grant adds its own page instead of clashing with an
            // earlier one.
            var code = NewTag();
            // Links the page to the admin's role through role_auth. That makes the signed-in admin
            // see it, whatever ShowView names.
            await AppFixture.Execute(@"INSERT INTO auth_page (AuthCode, AuthType, SubName, building_guid, ShowView) VALUES (@code, 1, @subName, @building_guid, @showView);
                INSERT INTO role_auth (role_guid, AuthCode) VALUES (@AdminRole, @code);", new { code, subName, building_guid, showView, AdminRole });
        }

        /// <summary>
        /// Throws if no element matches, so a missing seeded row fails the test right here.
        /// </summary>
        private static JToken Find(JToken list, string key, string value) => list.First(x => (string)x[key] == value);

        [Fact]
        public async Task WeatherCardAnswersTheCurrentForecast()
        {
            var wxv = NewTag();
            // Empties api_weateher so only these rows count. The two Wx rows differ in created_at,
            // and the assertion expects the value from the row created now. The WxV value is a
            // fresh tag that weather_description maps back to the key "cloudy".
            await AppFixture.Execute(@"DELETE FROM api_weateher;
                INSERT INTO weather_description (WeatherKey, WeatherValue) VALUES ('cloudy', @wxv);
                INSERT INTO api_weateher (weather_type, get_value, start_time, end_time, created_at) VALUES
                    ('Wx', '舊', NOW() - INTERVAL 2 HOUR, NOW() + INTERVAL 2 HOUR, NOW() - INTERVAL 1 HOUR),
                    ('Wx', '多雲', NOW() - INTERVAL 1 HOUR, NOW() + INTERVAL 1 HOUR, NOW()),
                    ('WxV', @wxv, NOW() - INTERVAL 1 HOUR, NOW() + INTERVAL 1 HOUR, NOW()),
                    ('T', '28', NOW() + INTERVAL 1 HOUR, NOW() + INTERVAL 2 HOUR, NOW()),
                    ('RH', '75', NOW() + INTERVAL 1 HOUR, NOW() + INTERVAL 2 HOUR, NOW());", new { wxv });

            // An empty JSON object, because the action binds a body but needs no fields.
            var weather = await app.Post("api/GetWeateher", new { });
            Assert.Equal("0000", (string)weather["code"]);
            Assert.Equal("多雲", (string)weather["data"]["wxText"]);
            Assert.Equal("cloudy", (string)weather["data"]["wx"]);
            // The temperature and humidity rows start an hour ahead of now, yet the card is still
            // expected to report them.
            Assert.Equal(28, (int)weather["data"]["temp"]);
            Assert.Equal(75, (int)weather["data"]["rh"]);
        }

        [Fact]
        public async Task BuildingsAndTheUsersMenu()
        {
            var w = await Seed();
            // The page's ShowView is the sub-system GUID, which puts that sub-system on the
            // admin's menu.
            await Grant(w.B, w.SubGuid);

            var list = await app.Post("Build/BuildInfoList", new { });
            // The seeded building has exactly two floor rows, so floorNum is 2.
            Assert.Equal(2, (int)Find(list["data"], "building_tag", w.BTag)["floorNum"]);

            // Looks the building up by the ip_address and ip_port the seed stored. The seed uses
            // the tag as the ip_address, which keeps the lookup unique.
            var building = await app.PostForm("api/GetDefaultBuilding", Form("ip_address", w.BTag, "ip_port", "8080"));
            Assert.Equal(w.B, (string)building["data"]["building_guid"]);

            var menu = await app.PostForm("api/GetMenu?account=nobody", Form()); // the signed-in admin's menu, whatever account is sent
            // Single() requires exactly one main system under this building, which is the one on
            // the seeded menu row.
            var main = Find(menu["data"], "building_guid", w.B)["main_system"].Single();
            Assert.Equal(("電力", "E"), ((string)main["full_name"], (string)main["code"]));
            var sub = main["sub_system"].Single();
            Assert.Equal((w.SubGuid, "電表", 7, "sys.html"), ((string)sub["sub_system_guid"], (string)sub["full_name"], (int)sub["priority"], (string)sub["system_url"]));

            // Expects back the device tags that the building_menu row stores for the building and
            // system pair.
            var tags = await app.PostForm("api/GetBuildingAndSystemTagName", Form("building_guid", w.B, "main_system_guid", w.MainGuid, "sub_system_guid", w.SubGuid));
            Assert.Equal((w.BTag, w.Main), ((string)tags["data"]["device_building_tag"], (string)tags["data"]["device_system_tag"]));
        }

        [Fact]
        public async Task SubSystemPageFloorsAndDevicesOnThePlan()
        {
            var w = await Seed();
            // The same three form fields drive both the sub-system page and the device query.
            var tags = Form("building_tag", w.BTag, "main_system_tag", w.Main, "sub_system_tag", w.Sub);

            var sub = await app.PostForm("api/GetSubSystem", tags);
            Assert.Equal(("電表", 7, "sys.html"), ((string)sub["data"]["full_name"], (int)sub["data"]["priority"], (string)sub["data"]["system_url"]));
            // Floors come back in their priority order, 1 then 2.
            Assert.Equal(new[] { w.F1, w.F2 }, sub["data"]["floors"].Select(f => (string)f["floor_guid"]));

            var floor = await app.PostForm($"api/GetFloor?guid={w.F2}", Form());
            Assert.Equal(("2F", "map2"), ((string)floor["data"]["full_name"], (string)floor["data"]["initMapName"]));

            var svg = await app.PostForm($"api/GetAllfloorSVG?guid={w.B}", Form());
            // Sorted here, so the check doesn't depend on the order the endpoint uses.
            Assert.Equal(new[] { "svg1", "svg2" }, svg["data"].Select(s => (string)s).OrderBy(s => s));

            var devices = await app.PostForm("api/GetDevice", tags);
            // Only 1F holds a device, so exactly one floor group is expected.
            var onFloor = ((JArray)devices["data"]).Single();
            Assert.Equal(w.F1, (string)onFloor["floor_guid"]);
            var device = onFloor["device"].Single();
            // The expected deviceURL is icon_click_url with [tag_name] replaced by the device
            // number. The image comes from the matching device_kind row.
            Assert.Equal((w.DevNo, w.F1, "dev?n=" + w.DevNo, "meter.png"), ((string)device["device_number"], (string)device["floor_guid"], (string)device["deviceURL"], (string)device["device_image"]));
            Assert.Equal(w.Node, (string)device["device_nodes"].Single()["device_node_guid"]);
            Assert.Equal("V", (string)device["deviceItems"].Single()["points"]);

            // Without building_tag, both endpoints are expected to answer with code 9997 instead
            // of data.
            tags.Remove("building_tag");
            Assert.Equal("9997", (string)(await app.PostForm("api/GetSubSystem", tags))["code"]);
            Assert.Equal("9997", (string)(await app.PostForm("api/GetDevice", tags))["code"]);
        }

        [Fact]
        public async Task DeviceManagerMenusAndPickers()
        {
            var w = await Seed();
            // The layer-3 variable's parent is the layer-2 row just inserted, through
            // LAST_INSERT_ID on the same connection. The layer-3 value is the sub-system tag.
            await AppFixture.Execute(@"INSERT INTO variable (system_type, system_key, system_value) VALUES ('device_system_category_layer2', '電力', @Main);
                INSERT INTO variable (system_type, system_key, system_value, system_parent_id) VALUES ('device_system_category_layer3', '電表', @Sub, LAST_INSERT_ID());", w);
            var layer3 = (await AppFixture.Query<int>("SELECT id FROM variable WHERE system_value = @Sub", w)).Single();
            // For this controller, ShowView holds the layer-3 variable's id rather than a GUID.
            await Grant(w.B, layer3.ToString());

            var mainSub = await app.Post("api/Device/GetMainSub", new { building_tag = w.BTag });
            var main = ((JArray)mainSub["data"]["history_Main_Systems"]).Single();
            Assert.Equal((w.Main, "電力"), ((string)main["main_system_tag"], (string)main["full_name"]));
            var sub = main["history_Sub_systems"].Single();
            // The colour comes from device_kind's device_normal_color, which was seeded for this
            // building, system and sub-system tag.
            Assert.Equal((w.Sub, "電表", "#0f0"), ((string)sub["sub_system_tag"], (string)sub["full_name"], (string)sub["device_normal_color"]));
            // An empty building_tag is expected to answer with code 0002.
            var mistake = await app.Post("api/Device/GetMainSub", new { building_tag = "" });
            Assert.Equal("0002", (string)mistake["code"]);

            var tags = new { building_tag = w.BTag, main_system_tag = w.Main, sub_system_tag = w.Sub, device_guid = w.Dev };
            var menu = await app.Post("api/Device/GetBuildMenu", tags);
            Assert.Equal(("urn:b", w.Sub), ((string)menu["data"]["urn_3D"], (string)menu["data"]["sub_system_tag"]));
            var lighting = await app.Post("api/Device/GetLigSchList", tags);
            Assert.Equal(w.BTag, (string)lighting["data"]["building_tag"]);

            var buildings = await app.Post("api/Device/GetBuild", new { });
            Assert.Equal("urn:b", (string)Find(buildings["data"], "building_tag", w.BTag)["urn_3D"]);

            var floors = await app.Post("api/Device/GetFloor", new { building_tag = w.BTag, sub_system_tag = w.Sub });
            // Both floors come back in priority order as (floor_tag, floor_guid) pairs.
            Assert.Equal(new[] { ("1F", w.F1), ("2F", w.F2) }, floors["data"].Select(f => ((string)f["floor_tag"], (string)f["floor_guid"])));

            // F1 has priority 1, so the next floor is F2 with priority 2.
            var next = await app.Post("api/Device/GetNextFloor", new { floor_guid = w.F1 });
            Assert.Equal(w.F2, (string)next["data"]["floor_guid"]);
        }

        [Fact]
        public async Task DevicesTheirItemsHistoryAndCoordinates()
        {
            var w = await Seed();
            // The record points at the device through fix_do_code equal to the device number. Its
            // work type and person id are expected to resolve to names below.
            await AppFixture.Execute(@"INSERT INTO operation_record (work_type, fix_do, fix_do_code, work_person_id, finish_time)
                VALUES (1, '更換保險絲', @DevNo, '6C1B0F2E-9D4A-4B3C-8E7F-1A2B3C4D5E6F', '2024-05-01 10:00:00')", w);

            var list = await app.Post("api/Device/GetDeviceList", new { building_tag = w.BTag, sub_system_tag = w.Sub, floor_tag = "1F" });
            var floor = ((JArray)list["data"]).Single();
            var device = floor["device_list"].Single();
            // The map name comes back with ".svg" appended to the stored "svg1". Status 1 is
            // expected to come back as a status text.
            Assert.Equal(("1F", "svg1.svg", w.DevNo, "正常"), ((string)floor["full_name"], (string)floor["floor_map_name"], (string)device["device_number"], (string)device["device_status"]));
            // Only the ending is checked, so whatever base URL the app prefixes doesn't matter.
            Assert.EndsWith("upload/device_icon/meter.png", (string)device["device_image_url"]);
            Assert.Equal(w.Node, (string)device["device_nodes"].Single()["device_node_guid"]);

            var all = await app.Post("api/Device/GetAllDevice", new { });
            Assert.Equal(w.DevNo, (string)Find(all["data"], "device_guid", w.Dev)["device_number"]);

            var byNumber = await app.Post("api/Device/GetBaseDevice", new { device_number = w.DevNo });
            Assert.Equal(("電表一", "1,2,3"), ((string)byNumber["data"]["full_name"], (string)byNumber["data"]["device_coordinate_3d"]));

            // This action answers GET, so the raw response is parsed here instead of going through
            // Post.
            var history = await app.Request(HttpMethod.Get, $"api/Device/GetOpeDevice?device_guid={w.Dev}");
            var record = JToken.Parse(await history.Content.ReadAsStringAsync())["data"].Single();
            // Each expected field is a looked-up name: the work type, the person and the device's
            // node. The finish time is also expected back in a fixed format.
            Assert.Equal(("更換保險絲", "保養", "系統管理員", "2024-05-01 10:00:00", "節點一"),
                ((string)record["fix_do"], (string)record["work_type_name"], (string)record["work_person_name"], (string)record["finishTime"], (string)record["device_node_name"]));

            var items = await app.Post("api/Device/GetDeviceItem", new { main_system_tag = w.Main, sub_system_tag = w.Sub, points = "V" });
            Assert.Equal("電壓", (string)((JArray)items["data"]).Single()["full_name"]);

            // Matches the device by its area, building, system and name tags, and expects its
            // forge_dbid 42.
            var cor = await app.Post("api/GetDevForCor", new { device_area_tag = "A1", device_building_tag = w.BTag, device_system_tag = w.Main, device_name_tag = w.Sub });
            Assert.Equal((w.Dev, 42), ((string)cor["data"].Single()["device_guid"], (int)cor["data"].Single()["forge_dbid"]));

            // Only checks that the seeded device appears in the answer for these tags.
            var nodes = await app.Post("api/GetDevNodeForCor", new { device_system_tag = "LT", device_name_tag = "L1" });
            Assert.Contains(nodes["data"], n => (string)n["device_guid"] == w.Dev);
        }

        [Fact]
        public async Task ForgeSettingsFromVariables()
        {
            var key = NewTag();
            var sub = NewTag();
            // The last row's parent is the layer-3 row just above it, which links the "pipe"
            // invisible type to sub.
            await AppFixture.Execute(@"INSERT INTO variable (system_type, system_key, system_value) VALUES ('forge_check_tag_id', @key, 'node-7');
                INSERT INTO variable (system_type, system_key, system_value) VALUES ('forge_3d_invisible_type', 'default_value', @key);
                INSERT INTO variable (system_type, system_key, system_value) VALUES ('device_system_category_layer3', 'x', @sub);
                INSERT INTO variable (system_type, system_key, system_value, system_parent_id) VALUES ('forge_3d_invisible_type', 'pipe', @sub, LAST_INSERT_ID());", new { key, sub });

            // The body is a bare string, which is serialized as a JSON string literal.
            var node = await app.Post("api/Device/GetForgeNodeIdFromVar", key);
            Assert.Equal("node-7", (string)((JArray)node["data"]).Single()["system_value"]);

            // "forge_default" asks for the default_value rows, and the one just inserted holds
            // key.
            var byDefault = await app.Post("api/Device/GetForgeInvType", "forge_default");
            Assert.Contains(byDefault["data"], t => (string)t["invisible_value"] == key);
            // A sub-system tag returns the invisible types whose parent layer-3 variable has that
            // value.
            var bySub = await app.Post("api/Device/GetForgeInvType", sub);
            Assert.Equal(("pipe", sub), ((string)bySub["data"].Single()["invisible_type"], (string)bySub["data"].Single()["sub_system_tag"]));
        }

        [Fact]
        public async Task AlarmsOnTheMenuFindTheirDevices()
        {
            var w = await Seed();
            await Grant(w.B, w.SubGuid);
            // A random id from 1,000,000 up, so this alarm record doesn't clash with earlier ones.
            var id = Random.Shared.Next(1_000_000, int.MaxValue);
            // The alarm is tied to the device through its number at the start of errmsg and of the
            // facet value. The device_disaster row is also part of this alarm setup.
            await AppFixture.Execute(@"INSERT INTO device_disaster (device_guid, device_system_value) VALUES (@Dev, 3);
                INSERT INTO alarmorion_orionalarmrecord (id, timestamp, sourceState, errmsg) VALUES (@id, 1714528800000, 1, CONCAT(@DevNo, '_TEMP'));
                INSERT INTO alarmorion_orionalarmfacetvalue (alarm, facetName, value) VALUES (@id, 9, CONCAT('s:', @DevNo, '_$u6eab$u5ea6'));",
                new { w.Dev, w.DevNo, id });

            var menu = await app.Post("api/Device/MenuAlarm", new { });
            var alarm = Find(menu["data"], "device_number", w.DevNo);
            // The menu alarm is expected to resolve to the device's building, sub-system and
            // floor.
            Assert.Equal((w.B, w.SubGuid, w.F1), ((string)alarm["building_guid"], (string)alarm["sub_system_guid"], (string)alarm["floor_guid"]));

            var alarms = await app.Post("api/Device/Getalarm", new { });
            Assert.Equal("2024-05-01 10:00:00", (string)Find(alarms["data"]["alarmorion"], "device_number", w.DevNo)["alarm_timestamp"]);
            // Exactly one device of this fresh building is in alarm, so its count is 1.
            Assert.Equal(1, (int)Find(alarms["data"]["buildingAlarmDeviceAmount"], "building_guid", w.B)["device_amount"]);
        }

        [Fact]
        public async Task RenamingADeviceGoesThroughTheWebsite()
        {
            var w = await Seed();
            // The page has no ShowView, only the SubName this endpoint checks for.
            await Grant(w.B, null, "編輯設備名稱");

            var role = await app.PostForm("api/Device/GetHaveChangeNameRole", Form("Account", "admin", "Building_guid", w.B));
            Assert.True((bool)role["data"]);
            // The answer stays true for an unknown Account, so the check follows the signed-in
            // admin, not the posted account.
            Assert.True((bool)(await app.PostForm("api/Device/GetHaveChangeNameRole", Form("Account", "nobody", "Building_guid", w.B)))["data"]);
            // A building with no granted page answers false.
            var other = await app.PostForm("api/Device/GetHaveChangeNameRole", Form("Account", "admin", "Building_guid", NewGuid()));
            Assert.False((bool)other["data"]);

            // ChooseTable "0" makes the rename land in device.full_name, as the query below
            // confirms.
            var saved = await app.PostForm("api/Device/SaveChangeName", Form("TagName", w.DevNo, "ChangeN", "新電表", "ChooseTable", "0"));
            Assert.Equal(("0000", "新電表"), ((string)saved["code"], (string)saved["data"]));
            Assert.Equal("新電表", (await AppFixture.Query<string>("SELECT full_name FROM device WHERE device_guid = @Dev", w)).Single());
        }

        [Fact]
        public async Task LightingScheduleMenuIsFoundByTheDeviceGuid()
        {
            var w = await Seed();
            // Only device_guid is sent, and the building and sub-system tags are expected to be
            // found from that device.
            var lighting = await app.Post("api/Device/GetLigSchList", new { device_guid = w.Dev });
            Assert.Equal(("urn:b", w.BTag, w.Sub), ((string)lighting["data"]["urn_3D"], (string)lighting["data"]["building_tag"], (string)lighting["data"]["sub_system_tag"]));
        }
    }
}
