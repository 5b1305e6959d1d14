/*
 * Drives the data-delivery receiver with multipart forms that name operation_firm as the target
 * table and give a mode, the rows as JSON and optional files. Each result is then checked straight
 * against the table with SQL. The tests cover the single-row modes, the list modes including
 * purges, and where delivered files land on disk. Ids come from a shared counter with a random
 * start, so each test writes rows of its own unless a purge clears the table.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class ReceiveDataDeliveryTests
    {
        private readonly AppFixture app;
        public ReceiveDataDeliveryTests(AppFixture app) => this.app = app;

        /// <summary>
        /// The start is between 100000 and 899999. Interlocked.Increment returns the new value, so
        /// the first id handed out is start + 1 and no two calls share one.
        /// </summary>
        private static int nextId = new Random().Next(100000, 900000);

        private async Task<(HttpStatusCode, JToken)> Deliver(string mode, object data, params (string folder, string name, string text)[] files)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent("1"), "Id" },
                { new StringContent("operation_firm"), "TargetTable" },
                { new StringContent(mode), "Mode" },
            };
            // Without data, TargetData is left out, as the file tests do.
            if (data != null) form.Add(new StringContent(JsonConvert.SerializeObject(data)), "TargetData");
            for (var i = 0; i < files.Length; i++)
            {
                form.Add(new StringContent(files[i].folder), $"FileInfos[{i}].Folder");
                form.Add(new StringContent(files[i].name), $"FileInfos[{i}].FileName");
                // The indexed FileInfos[i] keys group each file with its folder and name; the
                // part's file name repeats that name.
                form.Add(new StringContent(files[i].text), $"FileInfos[{i}].File", files[i].name);
            }
            // No token is sent. The status is returned along with the body because the path test
            // checks for a 400 as well as the code.
            var response = await app.Request(HttpMethod.Post, "api/ReceiveDataDelivery/GetData", form, null);
            return (response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// Each row becomes "id:name:deleted", in id order and joined by commas, for example
        /// "123457:ACME:0". It is "" when no row matches.
        /// </summary>
        private static async Task<string> Names(params int[] ids) => string.Join(",", await AppFixture.Query<string>(
            "SELECT CONCAT(id, ':', name, ':', deleted) FROM operation_firm WHERE id IN @ids ORDER BY id", new { ids }));

        /// <summary>
        /// Column values are keyed with a leading '@'; deleted defaults to 0 so insert and update
        /// rows stay live.
        /// </summary>
        private static object Firm(int id, string name, int deleted = 0) => new Dictionary<string, object> { ["@id"] = id, ["@name"] = name, ["@deleted"] = deleted };

        [Fact]
        public async Task InsertUpdateDeleteAndPurgeOneRow()
        {
            var id = Interlocked.Increment(ref nextId);
            Assert.Equal("0000", (string)(await Deliver("insert", Firm(id, "ACME"))).Item2["code"]);
            Assert.Equal($"{id}:ACME:0", await Names(id));
            await Deliver("update", Firm(id, "ACME2"));
            Assert.Equal($"{id}:ACME2:0", await Names(id));
            // "delete" with deleted 1 keeps the row, only flagged; the purge that follows removes
            // it.
            await Deliver("delete", Firm(id, "ACME2", 1));
            Assert.Equal($"{id}:ACME2:1", await Names(id));
            Assert.Equal("0000", (string)(await Deliver("purge", new { id })).Item2["code"]);
            Assert.Equal("", await Names(id));
        }

        [Fact]
        public async Task ListModesWriteEachRow()
        {
            int a = Interlocked.Increment(ref nextId), b = Interlocked.Increment(ref nextId), c = Interlocked.Increment(ref nextId);
            await Deliver("insert_list", new[] { Firm(a, "A"), Firm(b, "B") });
            Assert.Equal($"{a}:A:0,{b}:B:0", await Names(a, b));
            await Deliver("update_list", new[] { Firm(a, "A2"), Firm(b, "B2", 1) });
            Assert.Equal($"{a}:A2:0,{b}:B2:1", await Names(a, b));
            // purge_specify_insert replaces b's row and adds c, leaving a untouched.
            await Deliver("purge_specify_insert", new[] { Firm(b, "B3"), Firm(c, "C") });
            Assert.Equal($"{a}:A2:0,{b}:B3:0,{c}:C:0", await Names(a, b, c));
            Assert.Equal("0000", (string)(await Deliver("purge_all_insert", new[] { Firm(c, "C2") })).Item2["code"]);
            // After purge_all_insert, the whole operation_firm table is expected to hold only c's
            // row, so firms made by other tests are removed too.
            Assert.Equal(new[] { $"{c}:C2:0" }, await AppFixture.Query<string>("SELECT CONCAT(id, ':', name, ':', deleted) FROM operation_firm"));
        }

        [Fact]
        public async Task FilesAreSavedUnderTheFileStoreAndMayNotLeaveIt()
        {
            var name = $"{Guid.NewGuid()}.txt";
            var (status, answer) = await Deliver("insert", null, ("delivery/docs", name, "delivered"));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("0000", (string)answer["code"]);
            // The relative path resolves against the test process's working directory, under
            // wwwroot/upload plus the given folder.
            Assert.Equal("delivered", File.ReadAllText(Path.GetFullPath(Path.Combine("wwwroot/upload/delivery/docs", name))));

            (status, answer) = await Deliver("insert", null, ("../../outside", name, "x"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("9999", (string)answer["code"]);
            // A folder that climbs out of wwwroot/upload is expected to be refused with a 400 and
            // "9999", with no file written there.
            Assert.False(File.Exists(Path.GetFullPath(Path.Combine("wwwroot/upload/../../outside", name))));
        }
    }
}
