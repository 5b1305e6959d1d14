// Stand-in for the back-office website's POST {website_url}api/Device/SaveChangeName, which
// DeviceManageController.SaveChangeName forwards a rename to: form TagName, ChangeN, ChooseTable
// (0 = 設備 device, by device_number; 1 = 設備節點 device_node, by device_node_guid), with the
// caller's Authorization. It renames (full_name) in the database and answers JSON {code, data}.
using Dapper;
using MySqlConnector;

namespace Stubs
{
    public static class WebsiteStub
    {
        public static void MapWebsite(this WebApplication app)
        {
            app.MapPost("/api/Device/SaveChangeName", async (HttpRequest request, IConfiguration config) =>
            {
                if (string.IsNullOrEmpty(request.Headers.Authorization)) return Results.Unauthorized();
                var form = await request.ReadFormAsync();
                var sql = (string)form["ChooseTable"] switch
                {
                    "0" => "UPDATE device SET full_name = @ChangeN WHERE device_number = @TagName AND deleted = 0",
                    "1" => "UPDATE device_node SET full_name = @ChangeN WHERE device_node_guid = @TagName AND deleted = 0",
                    _ => null
                };
                if (sql == null) return Results.Json(new { code = "0002", data = "ChooseTable 須為 0 (設備) 或 1 (設備節點)" });

                var db = config.GetSection("DBConfig:MySqlDBConfig");
                using var conn = new MySqlConnection(new MySqlConnectionStringBuilder
                {
                    Server = db["Server"],
                    Port = uint.Parse(db["Port"]),
                    UserID = db["Root"],
                    Password = db["Password"],
                    Database = db["Database"],
                    CharacterSet = "utf8mb4"
                }.ConnectionString);
                var rows = await conn.ExecuteAsync(sql, new { TagName = (string)form["TagName"], ChangeN = (string)form["ChangeN"] });
                return rows == 0
                    ? Results.Json(new { code = "0001", data = "查無此設備" })
                    : Results.Json(new { code = "0000", data = (string)form["ChangeN"] });
            });
        }
    }
}
