// Stands in for Autodesk's cloud (Forge) as the Autodesk.Forge 1.7.0 SDK calls it:
// POST authentication/v1/authenticate (two-legged token for the client id / secret of the Forge section)
// and POST modelderivative/v2/designdata/job (starts a translation job, with that token).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs
{
    public static class ForgeStub
    {
        private static readonly ConcurrentDictionary<string, DateTime> tokens = new();

        public static void MapForge(this WebApplication app)
        {
            app.MapPost("authentication/v1/authenticate", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (form["grant_type"] != "client_credentials")
                {
                    return Results.Json(new { developerMessage = "Unsupported grant_type" }, statusCode: 400);
                }
                if (form["client_id"] != app.Configuration["Forge:ClientId"] || form["client_secret"] != app.Configuration["Forge:ClientSecret"])
                {
                    return Results.Json(new { developerMessage = "The client_id specified does not have access to the api product" }, statusCode: 401);
                }
                var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
                // The request's scope field is never read, so this token passes the job endpoint
                // whatever was asked for. Autodesk's service rejects a translation job whose token
                // lacks the data:read and data:write scopes.
                tokens[token] = DateTime.UtcNow.AddSeconds(3599);
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3599 });
            });

            app.MapPost("modelderivative/v2/designdata/job", async (HttpRequest request) =>
            {
                var auth = request.Headers.Authorization.ToString();
                if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth["Bearer ".Length..], out var expires) || expires < DateTime.UtcNow)
                {
                    return Results.Json(new { developerMessage = "The token is not provided in the request or is invalid." }, statusCode: 401);
                }
                var job = await JsonNode.ParseAsync(request.Body);
                var urn = (string)job?["input"]?["urn"];
                if (string.IsNullOrEmpty(urn) || job["output"] == null)
                {
                    return Results.Json(new { diagnostic = "Failed to parse the request: input.urn and output are required" }, statusCode: 400);
                }
                return Results.Json(new JsonObject
                {
                    ["result"] = "created",
                    ["urn"] = urn,
                    ["acceptedJobs"] = new JsonObject { ["output"] = job["output"].DeepClone() },
                });
            });
        }
    }
}
