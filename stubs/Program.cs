// Stand-ins for the outside servers the program calls, in one small program:
// the Niagara station's oBIX API (ObixStub.cs), the back-office website (WebsiteStub.cs)
// and Autodesk's cloud (ForgeStub.cs). Started by ./run.sh start and by the tests.
namespace Stubs
{
    public static class StubServer
    {
        public static WebApplication Build(WebApplicationOptions options)
        {
            var app = WebApplication.CreateBuilder(options).Build();
            app.MapObix();
            app.MapWebsite();
            app.MapForge();
            return app;
        }

        public static void Main(string[] args)
        {
            Build(new WebApplicationOptions { Args = args }).Run();
        }
    }
}
