namespace Stubs
{
    public static class ForgeStub
    {
        public static void MapForge(this WebApplication app)
        {
        }
    }
}
