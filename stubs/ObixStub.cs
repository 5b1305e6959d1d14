namespace Stubs
{
    public static class ObixStub
    {
        public static void MapObix(this WebApplication app)
        {
        }
    }
}
