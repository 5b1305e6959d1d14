/*
 * Drives the graph-management endpoints end to end. Drawing layers are saved, listed, renamed and
 * deleted, and drawings are uploaded as multipart forms, then read, replaced, downloaded and
 * removed. The file endpoints are also checked for extension rules, token signing and upload
 * echoing. Layer is the shared helper that creates a top-level layer and returns its id, and most
 * tests pair it with an eight-character suffix so their rows stay apart from other tests in the
 * same collection.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static FrontendWebApi.Tests.AppFixture;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class GraphManageTests
    {
        private readonly AppFixture app;
        public GraphManageTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Posts a layer with system_parent_id 0 and reads the new row's id from the reply's data.
        /// </summary>
        private async Task<int> Layer(string key) => (int)(await app.Post("GraphManage/SaveVar", new { system_key = key, system_parent_id = 0 }))["data"];

        /// <summary>
        /// Fetches a stored drawing by its saved name through the graph download route and returns
        /// the raw bytes, so they can be compared with what was uploaded.
        /// </summary>
        private async Task<byte[]> Download(string savename) =>
            await (await app.Request(HttpMethod.Get, "File/Download?type=graph&savename=" + savename)).Content.ReadAsByteArrayAsync();

        [Fact]
        public async Task LayersAreAddedFromNoneListedEditedAndDeleted()
        {
            // Soft-deletes every existing layer first, so the two new layers get priorities 1 and
            // 2 and VarList returns exactly these rows.
            await AppFixture.Execute("UPDATE variable SET deleted = 1 WHERE system_type = 'graph_manage_layer'");
            var u = Guid.NewGuid().ToString("N")[..8];
            var first = await Layer("圖層" + u);
            var second = await Layer("圖層2" + u);
            Assert.Equal(new[] { 1, 2 }, await AppFixture.Query<int>("SELECT system_priority FROM variable WHERE id IN (@first, @second) ORDER BY id", new { first, second }));

            Assert.Equal("0000", (string)(await app.Post("GraphManage/EditVar", new { id = first, system_key = "改名" + u }))["code"]);
            var list = (await app.Post("GraphManage/VarList", new { }))["data"];
            Assert.Equal(new[] { "改名" + u, "圖層2" + u }, list.Select(v => (string)v["system_key"]));

            await app.Post("GraphManage/DelVar", new { id = first });
            Assert.Equal(second, (int)Assert.Single((await app.Post("GraphManage/VarList", new { }))["data"])["id"]);
        }

        [Fact]
        public async Task DrawingsAreSavedWithFilesListedReadEditedDownloadedAndDeleted()
        {
            var u = Guid.NewGuid().ToString("N")[..8];
            var layer = await Layer("圖層" + u);
            var other = await Layer("他層" + u);
            var plan = Encoding.UTF8.GetBytes("plan " + u);
            var fields = new Dictionary<string, string> { ["code"] = "G-" + u, ["name"] = "平面圖" + u, ["layer_id"] = layer.ToString(), ["oriOrgName"] = "plan.dwg", ["donOrgName"] = "null" };
            Assert.Equal("0000", (string)(await app.Send("GraphManage/SaveGraMan", Multipart(fields, ("oriFile", "plan.dwg", plan))))["code"]);
            // Saving the same code, name and layer again is expected to be refused with 0002,
            // while the same fields moved to another layer on the next call are accepted.
            Assert.Equal("0002", (string)(await app.Send("GraphManage/SaveGraMan", Multipart(fields, ("oriFile", "plan.dwg", plan))))["code"]);
            fields["layer_id"] = other.ToString();
            Assert.Equal("0000", (string)(await app.Send("GraphManage/SaveGraMan", Multipart(fields, ("oriFile", "plan.dwg", plan))))["code"]);

            // Only the first save lands in this layer, because the third went to the other layer,
            // so the list holds a single drawing.
            var listed = Assert.Single((await app.Post("GraphManage/GraManList", new { layer_id = layer }))["data"]);
            var id = (int)listed["id"];
            Assert.Equal(id, (int)Assert.Single((await app.Post("GraphManage/GraManList", new { layer_id = layer, keyWord = u }))["data"])["id"]);
            var read = (await app.Post("GraphManage/GraManRead", new { id }))["data"];
            // oriSize is the uploaded byte count: "plan " plus eight hex characters gives 13
            // bytes.
            Assert.Equal((id, layer, "plan.dwg", (long)plan.Length), ((int)read["id"], (int)read["layer_id"], (string)read["oriOrgName"], (long)read["oriSize"]));
            var oldName = (string)read["oriSavName"];
            Assert.Equal(plan, await Download(oldName));

            var built = Encoding.UTF8.GetBytes("as built " + u);
            Assert.Equal("修改成功", (string)(await app.Send("GraphManage/EdtOneGraMan", Multipart(new()
            {
                ["id"] = id.ToString(), ["code"] = "G-" + u, ["name"] = "竣工圖" + u, ["layer_id"] = layer.ToString(),
                ["oriOrgName"] = "built.pdf",
            }, ("oriFile", "built.pdf", built))))["data"]);
            read = (await app.Post("GraphManage/GraManRead", new { id }))["data"];
            Assert.Equal(("竣工圖" + u, "built.pdf", (long)built.Length), ((string)read["name"], (string)read["oriOrgName"], (long)read["oriSize"]));
            Assert.Equal(built, await Download((string)read["oriSavName"]));
            // The edit is expected to remove the previous file from wwwroot/upload/graph_manage,
            // not only to point the row at a new name.
            Assert.False(File.Exists(Path.Combine("wwwroot", "upload", "graph_manage", oldName)));

            await app.Post("GraphManage/DelOneGraMan", new { id });
            Assert.Equal("0002", (string)(await app.Post("GraphManage/GraManRead", new { id }))["code"]);
        }

        /// <summary>Saves a drawing with one file of that name in a new layer: the reply's code and the layer's list.</summary>
        private async Task<(string code, JToken listed)> SaveInNewLayer(string fileName)
        {
            var u = Guid.NewGuid().ToString("N")[..8];
            var layer = await Layer("圖層" + u);
            var fields = new Dictionary<string, string> { ["code"] = "G-" + u, ["name"] = "平面圖", ["layer_id"] = layer.ToString(), ["oriOrgName"] = fileName, ["donOrgName"] = "null" };
            // The file body is a single byte, since only the name's extension matters to these
            // tests.
            var code = (string)(await app.Send("GraphManage/SaveGraMan", Multipart(fields, ("oriFile", fileName, new byte[] { 1 }))))["code"];
            return (code, (await app.Post("GraphManage/GraManList", new { layer_id = layer }))["data"]);
        }

        [Fact]
        public async Task SavedNamesTakeTheLastExtension()
        {
            var (code, listed) = await SaveInNewLayer("plan.v2.dwg");
            Assert.Equal("0000", code);
            // With two dots in "plan.v2.dwg", the stored name must still end in .dwg, taken from
            // the final segment.
            Assert.EndsWith(".dwg", (string)Assert.Single(listed)["oriSavName"]);
        }

        [Fact]
        public async Task UploadsOfOtherFileTypesAreRefused()
        {
            var (code, listed) = await SaveInNewLayer("page.html");
            Assert.Equal("0002", code);
            // The refused upload leaves the new layer's list empty, so the refusal writes no
            // drawing row.
            Assert.Empty(listed);
        }

        [Fact]
        public async Task DfGivesTheFileOnlyForASignedToken()
        {
            var u = Guid.NewGuid().ToString("N")[..8];
            Directory.CreateDirectory(Path.Combine("wwwroot", "excel", "graph"));
            File.WriteAllText(Path.Combine("wwwroot", "excel", "graph", u + ".xlsx"), u);
            // Encodes an object as base64url JSON without padding, the form of a JWT header or
            // payload segment.
            string Part(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The header names alg none and the token ends with an empty signature, so it carries
            // a plausible issuer and expiry but no signature.
            var unsigned = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new { iss = "FrontendWebApi", exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }) + ".";

            async Task<(System.Net.HttpStatusCode, string)> Df(string token)
            {
                var response = await app.Request(HttpMethod.Get, "api/df?path=graph&fileName=" + u + ".xlsx&token=" + token);
                return (response.StatusCode, await response.Content.ReadAsStringAsync());
            }
            var (code, body) = await Df(unsigned);
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, code);
            // Besides the 401, the body must not contain the file's text, which is the suffix u
            // itself.
            Assert.NotEqual(u, body);
            Assert.Equal((System.Net.HttpStatusCode.OK, u), await Df(app.Token));
        }

        [Fact]
        public async Task UploadAnswersWhatWasPosted()
        {
            var answer = await app.Send("api/Upload", Multipart(new(), ("file", "a.png", new byte[] { 1, 2, 3 })));
            var file = Assert.Single(answer["data"]);
            // Each posted file is echoed with its file name, form field name and byte length, here
            // 3 for three bytes.
            Assert.Equal(("a.png", "file", 3), ((string)file["fileName"], (string)file["name"], (int)file["length"]));
        }
    }
}
