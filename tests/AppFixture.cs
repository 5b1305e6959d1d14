/*
 * Starts the application under test in memory for xUnit tests that share one MariaDB database.
 * InitializeAsync starts a separate stub web server on a port the OS picks and writes its address
 * into the app's variable rows. It then creates the client, which builds the host with
 * Forge:BaseUrl pointing at the stubs, and signs in as the seeded admin to keep a bearer token.
 * The static helpers run SQL directly against the same database. The instance helpers send
 * requests that carry that token unless told otherwise.
 */
using System.Net.Http.Headers;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontendWebApi.Tests
{
    /// <summary>
    /// Every test class tagged [Collection("app")] gets this one fixture instance. With
    /// parallelization turned off for the assembly, those classes run one after another against the
    /// same database and stub server.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// The real Startup against MariaDB (./run.sh test loads the schema), with the stand-ins of stubs/ on a free port.
    /// </summary>
    public class AppFixture : WebApplicationFactory<Startup>, IAsyncLifetime
    {
        /// <summary>
        /// Computed once per test run and shared by all fixtures, because it is a static
        /// initializer.
        /// </summary>
        public static string Root { get; } = FindRoot();
        /// <summary>
        /// Carries a trailing slash, so callers and the app can append relative paths directly.
        /// </summary>
        public string StubUrl { get; private set; }
        private WebApplication stubs;
        private HttpClient client;

        /// <summary>
        /// Walks up from the test binaries' folder until it reaches the folder holding run.sh. If
        /// no ancestor holds it, dir becomes null and the next check throws.
        /// </summary>
        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "run.sh"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Only the port comes from the environment, under the same variable name the app's
        /// configuration binds. It falls back to 3306 when the variable is unset.
        /// </summary>
        public static string ConnectionString => new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1",
            Port = uint.Parse(Environment.GetEnvironmentVariable("DBConfig__MySqlDBConfig__Port") ?? "3306"),
            UserID = "taipei_dome",
            Password = "taipei_dome",
            Database = "taipei_dome",
        }.ConnectionString;

        /// <summary>
        /// Order matters here: the stubs must be listening and StubUrl set before CreateClient
        /// builds the host. Otherwise ConfigureWebHost would feed a null Forge:BaseUrl into the
        /// app.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Port 0 asks the OS for any free port, so the real address is only known after
            // StartAsync.
            stubs = Stubs.StubServer.Build(new WebApplicationOptions { ContentRootPath = Path.Combine(Root, "stubs"), Args = new[] { "--urls", "http://127.0.0.1:0" } });
            await stubs.StartAsync();
            StubUrl = stubs.Services.GetService(typeof(IServer)) is IServer server
                ? server.Features.Get<IServerAddressesFeature>().Addresses.First() + "/" : null;
            // Points the app's stored website_url and ApiBase settings at the stub server, so its
            // outgoing calls land there.
            await Execute("UPDATE variable SET system_value = @StubUrl WHERE system_key IN ('website_url', 'ApiBase')", new { StubUrl });
            // This first client creation is what builds and starts the app host.
            client = CreateClient();
            // Passing null instead of "" sends no Authorization header, since Token is still unset
            // at this point.
            var login = await Post("api/Login", new { account = "admin", password = "admin123" }, null);
            Token = (string)login["data"]["token"];
        }

        public string Token { get; private set; }

        /// <summary>
        /// Runs when the host is built, inside CreateClient, so it sees StubUrl as InitializeAsync
        /// left it.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string> { ["Forge:BaseUrl"] = StubUrl }));
        }

        /// <summary>
        /// Stops the stub server before disposing the factory and its app host.
        /// </summary>
        public new async Task DisposeAsync()
        {
            await stubs.StopAsync();
            await base.DisposeAsync();
        }

        /// <summary>
        /// The seeded admin account's role.
        /// </summary>
        public const string AdminRole = "0F6E4C1A-2B3D-4E5F-8A9B-0C1D2E3F4A5B";

        /// <summary>
        /// Gives a fresh GUID string, so seeded rows don't collide with rows left by earlier runs.
        /// </summary>
        public static string G() => Guid.NewGuid().ToString();

        /// <summary>
        /// Form fields from name, value pairs.
        /// </summary>
        public static Dictionary<string, string> Form(params string[] pairs) =>
            Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => pairs[2 * i], i => pairs[2 * i + 1]);

        /// <summary>
        /// Each field becomes a string part. Each file becomes a byte part with its form name and
        /// file name.
        /// </summary>
        public static MultipartFormDataContent Multipart(Dictionary<string, string> fields, params (string name, string fileName, byte[] bytes)[] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var f in fields) form.Add(new StringContent(f.Value), f.Key);
            foreach (var (name, fileName, bytes) in files) form.Add(new ByteArrayContent(bytes), name, fileName);
            return form;
        }

        /// <summary>
        /// Opens a new connection for each call and disposes it afterwards. Callers may pass
        /// several semicolon-separated statements in one string, and the seeds do.
        /// </summary>
        public static async Task<int> Execute(string sql, object param = null)
        {
            using var conn = new MySqlConnection(ConnectionString);
            return await conn.ExecuteAsync(sql, param);
        }

        /// <summary>
        /// Materializes the rows into a list before the connection is disposed.
        /// </summary>
        public static async Task<List<T>> Query<T>(string sql, object param = null)
        {
            using var conn = new MySqlConnection(ConnectionString);
            return (await conn.QueryAsync<T>(sql, param)).ToList();
        }

        /// <summary>
        /// POST a JSON body (as [FromBody] actions bind it) with the admin's token unless another is given.
        /// </summary>
        public Task<JToken> Post(string url, object body, string token = "") =>
            Send(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"), token);

        /// <summary>
        /// POST form fields (as actions without [FromBody] bind them).
        /// </summary>
        public Task<JToken> PostForm(string url, Dictionary<string, string> fields, string token = "") =>
            Send(url, new FormUrlEncodedContent(fields), token);

        /// <summary>
        /// Always POSTs. An empty response body becomes a JSON null token instead of a parse error,
        /// and any other non-JSON body makes JToken.Parse throw.
        /// </summary>
        public async Task<JToken> Send(string url, HttpContent content, string token = "")
        {
            var response = await Request(HttpMethod.Post, url, content, token);
            var text = await response.Content.ReadAsStringAsync();
            return text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
        }

        /// <summary>
        /// The token argument picks the header: "" uses the fixture's admin Token, null sends no
        /// header, and any other string is sent as-is.
        /// </summary>
        public async Task<HttpResponseMessage> Request(HttpMethod method, string url, HttpContent content = null, string token = "")
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            // When Token itself is null (before login), the pattern fails and no header is added.
            if ((token == "" ? Token : token) is string bearer)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            }
            return await client.SendAsync(request);
        }
    }
}
