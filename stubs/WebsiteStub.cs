namespace Stubs
{
    public static class WebsiteStub
    {
        public static void MapWebsite(this WebApplication app)
        {
        }
    }
}
