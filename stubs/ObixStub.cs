// Stand-in for the Niagara station's oBIX API (history queries of station CalveRio), as HistoryController.GetHistoryRawData calls it:
// POST obix/histories/CalveRio/{point}/~historyQuery/ with Basic credentials (Obix:UserName/Password in appsettings.json)
// and an obix HistoryFilter body (abstime start, end). It answers the point's records between start and end, read from
// obix-history.csv (point,timestamp,value), as an obix HistoryQueryOut; an unknown point gets an <err>, wrong credentials 401.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Stubs
{
    public static class ObixStub
    {
        public static void MapObix(this WebApplication app)
        {
            var history = File.ReadAllLines(Path.Combine(app.Environment.ContentRootPath, "obix-history.csv"))
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(','))
                .Select(f => (point: f[0], time: DateTimeOffset.Parse(f[1], CultureInfo.InvariantCulture), text: f[1], value: f[2]))
                .ToList();
            var expected = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(
                app.Configuration["Obix:UserName"] + ":" + app.Configuration["Obix:Password"]));

            app.MapPost("obix/histories/CalveRio/{point}/~historyQuery/", async (HttpContext context, string point) =>
            {
                if (context.Request.Headers.Authorization.ToString() != expected)
                {
                    return Results.Unauthorized();
                }
                var href = $"/obix/histories/CalveRio/{point}/~historyQuery/";
                var records = history.Where(h => h.point == point).ToList();
                if (records.Count == 0)
                {
                    return Xml(new XElement("err", new XAttribute("is", "obix:BadUriErr"), new XAttribute("href", href),
                        new XAttribute("display", $"History not found: {point}")));
                }

                var filter = XElement.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                // Only start and end are read from the HistoryFilter, so a limit in it is ignored
                // here. An oBIX server returns at most limit records.
                string Bound(string name) => filter.Elements("abstime").Where(e => (string)e.Attribute("name") == name)
                    .Select(e => (string)e.Attribute("val")).FirstOrDefault();
                var start = Bound("start") is string s ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture) : DateTimeOffset.MinValue;
                var end = Bound("end") is string e ? DateTimeOffset.Parse(e, CultureInfo.InvariantCulture) : DateTimeOffset.MaxValue;
                var found = records.Where(r => r.time >= start && r.time <= end).OrderBy(r => r.time).ToList();

                XNamespace ns = "http://obix.org/ns/schema/1.0";
                return Xml(new XElement(ns + "obj", new XAttribute("href", href), new XAttribute("is", "obix:HistoryQueryOut"),
                    new XElement(ns + "int", new XAttribute("name", "count"), new XAttribute("val", found.Count)),
                    new XElement(ns + "abstime", new XAttribute("name", "start"), new XAttribute("val", start.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))),
                    new XElement(ns + "abstime", new XAttribute("name", "end"), new XAttribute("val", end.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))),
                    new XElement(ns + "list", new XAttribute("name", "data"), new XAttribute("of", "obix:HistoryRecord"),
                        found.Select(r => new XElement(ns + "obj",
                            new XElement(ns + "abstime", new XAttribute("name", "timestamp"), new XAttribute("val", r.text)),
                            new XElement(ns + "real", new XAttribute("name", "value"), new XAttribute("val", r.value)))))));
            });
        }

        private static IResult Xml(XElement root) =>
            Results.Text(new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Declaration + "\n" + root, "text/xml", Encoding.UTF8);
    }
}
