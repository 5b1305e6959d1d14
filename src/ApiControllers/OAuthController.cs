using System.Threading.Tasks;
using Autodesk.Forge;
using Microsoft.Extensions.Configuration;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// 以 Forge 應用程式的 client id / secret 取得 two-legged token
    /// </summary>
    public static class OAuthController
    {
        /// <summary>
        /// appsettings 的 Forge 區段 (ClientId, ClientSecret), 由 Startup 設定
        /// </summary>
        public static IConfiguration ForgeSettings { get; set; }

        /// <summary>
        /// 內部使用的 token: 可讀寫 bucket 與資料
        /// </summary>
        public static async Task<dynamic> GetInternalAsync()
        {
            TwoLeggedApi oauth = new TwoLeggedApi();
            return await oauth.AuthenticateAsync(
                ForgeSettings.GetValue<string>("ClientId"),
                ForgeSettings.GetValue<string>("ClientSecret"),
                oAuthConstants.CLIENT_CREDENTIALS,
                new Scope[] { Scope.BucketCreate, Scope.BucketRead, Scope.DataRead, Scope.DataWrite, Scope.DataCreate });
        }
    }
}
