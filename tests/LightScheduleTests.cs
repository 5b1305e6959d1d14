/*
 * Tests the light-schedule endpoints with form-encoded posts. A schedule is saved, listed by
 * floor, read, edited to more devices and deleted, and a save whose guid is not a GUID is checked
 * to write nothing. Form turns key/value pairs into a form body, and Schedule builds a schedule
 * running 18:00 to 23:00 on days 1,2,3, with one devicelist entry per device.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class LightScheduleTests
    {
        private readonly AppFixture app;
        public LightScheduleTests(AppFixture app) => this.app = app;


        /// <summary>
        /// Values pass through ToString, so ints such as cycle and status are sent as their decimal
        /// text.
        /// </summary>
        private Task<JToken> Form(string url, params (string k, object v)[] f) =>
            app.Send(url, new FormUrlEncodedContent(f.Select(p => new KeyValuePair<string, string>(p.k, p.v.ToString()))));

        /// <summary>
        /// Repeating the devicelist key sends several devices under one field name.
        /// </summary>
        private static (string, object)[] Schedule(string guid, string name, string floor, params string[] devices) =>
            new (string, object)[] { ("light_schedule_guid", guid), ("full_name", name), ("week", "1,2,3"), ("cycle", 1), ("floor_guid", floor),
                ("start_time", "18:00"), ("end_time", "23:00"), ("status", 1) }.Concat(devices.Select(d => ("devicelist", (object)d))).ToArray();

        [Fact]
        public async Task SchedulesAreCreatedListedEditedAndDeleted()
        {
            string b = G(), s = G(), f = G(), d1 = G(), d2 = G(), name = "夜間" + G()[..8];
            await AppFixture.Execute("INSERT INTO device (device_guid, device_number, full_name, building_guid, sub_system_guid, floor_guid, priority, status, deleted) VALUES (@d1, 'L-1', '燈一', @b, @s, @f, 1, 0, 0), (@d2, 'L-2', '燈二', @b, @s, @f, 2, 0, 0)", new { d1, d2, b, s, f });

            // An empty guid creates a new schedule, and the listing by floor then supplies its
            // guid.
            Assert.Equal("成功", (string)(await Form("api/LightSchedule/SaveSchedule", Schedule("", name, f, d1)))["data"]);
            var listed = (await Form("api/LightSchedule/ScheduleTable", ("Floors", f)))["data"].Single();
            string guid = (string)listed["light_schedule_guid"];
            Assert.Equal((name, "18:00", 1), ((string)listed["full_name"], (string)listed["start_time"], (int)listed["devicecount"]));

            var devices = (await Form("api/LightSchedule/GetLightDevice", ("building_guid", b), ("sub_system_guid", s), ("floor_guid", f), ("schedule_guid", guid)))["data"];
            // check marks which devices belong to the schedule: L-1 was saved with it and L-2 was
            // not.
            Assert.Equal(new[] { ("L-1", 1), ("L-2", 0) }, devices.Select(x => ((string)x["device_number"], (int)x["check"])));

            Assert.Equal("0000", (string)(await Form("api/LightSchedule/SaveSchedule", Schedule(guid, name + "改", f, d1, d2)))["code"]);
            var one = (await Form("api/LightSchedule/GetOneschedule", ("schedule_guid", guid)))["data"];
            Assert.Equal((name + "改", "1,2,3"), ((string)one["full_name"], (string)one["week"]));
            // After the edit with d1 and d2, schedule_device holds exactly two rows, so the
            // earlier link to d1 is not duplicated.
            Assert.Equal(2, (await AppFixture.Query<int>("SELECT COUNT(*) FROM schedule_device WHERE light_schedule_guid = @guid", new { guid })).Single());

            Assert.Equal("0000", (string)(await Form("api/LightSchedule/DeleteSchedule", ("schedule_guid", guid)))["code"]);
            Assert.Empty((await Form("api/LightSchedule/ScheduleTable", ("Floors", f)))["data"]);
        }

        [Fact]
        public async Task SaveScheduleWithAGuidThatIsNoGuidWritesNothing()
        {
            string f = G(), name = "壞" + G()[..8];
            // The guid holds quotes, so it is not a valid GUID; the save must answer 9999 and
            // write neither a schedule nor device links.
            var answer = await Form("api/LightSchedule/SaveSchedule", Schedule("abc' OR '1'='1", name, f, G()));
            Assert.Equal("9999", (string)answer["code"]);
            Assert.Equal(0, (await AppFixture.Query<int>("SELECT COUNT(*) FROM light_schedule WHERE full_name = @name", new { name })).Single()
                + (await AppFixture.Query<int>("SELECT COUNT(*) FROM schedule_device WHERE light_schedule_guid LIKE 'abc%'")).Single());
        }
    }
}
