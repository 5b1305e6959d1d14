/*
 * Authenticates API clients and reads back the claims of their JWT. Login hashes the submitted
 * password with SHA-256 through EDFunction and looks for a non-deleted userinfo row with that
 * account and hash. On a match it returns a token that IJwtHelpers builds from the user's account,
 * email, name and guid. CheckJwt reads those claims from the request's User principal and, when an
 * exp claim is present, stores the AES-encrypted account in session. GetLogo returns the logo
 * value from the variable table.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Security.Claims;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Threading.Tasks;
using Repository.FrontendRepository.Interface;
using Repository.BackendRepository.Interface;
using FrontendWebApi.Jwt;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using FrontendWebApi.Models;

namespace FrontendWebApi.ApiControllers
{
    // 這是登入管理
    public class LoginController : Controller
    {
        private readonly ILogger<LoginController> logger;
        private readonly IBackendRepository backendRepository;
        private readonly IFrontendRepository frontendRepository;
        private readonly IJwtHelpers jwt;
        protected MyUserInfo myUserInfo;
        /// <summary>
        /// CheckJwt fills this from the current request's claims. jwt_str and jwtlife record the
        /// case where the token has no exp claim.
        /// </summary>
        protected JwtGet myUser;
        protected string jwt_str;
        /// <summary>
        /// Starts true, and only CheckJwt sets it to false, when no exp claim is found.
        /// </summary>
        protected bool jwtlife = true;
        
        public LoginController(ILogger<LoginController> logger, IBackendRepository backendRepository, IFrontendRepository frontendRepository, IJwtHelpers jwt)
        {
            this.logger = logger;
            this.jwt = jwt;
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
        }

        // -----------------------------------------------------------------------------------------
        // POST - API或是其他系統登入用的
        // -----------------------------------------------------------------------------------------
        /// <summary>
        /// POST - API或是其他系統登入用的
        /// </summary>
        /// <param name="login">帳號與密碼</param>
        /// <returns>回傳JWT</returns>
        [HttpPost("api/Login")]
        public async Task<ActionResult<ApiResult<TnToken>>> Login([FromBody] Login login)
        {
            var apiResult = new ApiResult<TnToken>();

            ErrorCode errorCode = new ErrorCode();
            try
            {
                // Adds a header on this response that allows any origin to read it.
                ControllerContext.HttpContext.Response.Headers.Add("Access-Control-Allow-Origin", "*");

                EDFunction eDFunction = new EDFunction();
                // The password is compared in hashed form, so only the SHA-256 value is sent to
                // the query.
                var password = eDFunction.GetSHA256Encryption(login.password);
                var isAccount = await backendRepository.GetOneAsync<User>("userinfo", "account = @account and password = @password and deleted = 0", new
                {
                    account = login.account,
                    password = password
                });

                // An unknown account and a wrong password give the same 9998 reply, because the
                // query matches both fields at once.
                if (isAccount == null)  //查無帳號
                {
                    apiResult.Code = "9998";
                    apiResult.Msg = "查無此帳戶";
                    return Ok(apiResult);
                }

                JwtLogin jwtLogin = new JwtLogin()
                {
                    account = isAccount.account,
                    email = isAccount.email,
                    full_name = isAccount.full_name,
                    userinfo_guid = isAccount.userinfo_guid
                };

                apiResult.Code = "0000";
                apiResult.Msg = "登入成功";
                // Data carries the TnToken built from the four user fields above.
                apiResult.Data = jwt.GenerateToken(jwtLogin);
            }
            catch
            {
                // The catch takes no exception variable and logs nothing. This is the only failure
                // here that answers 400, not 200.
                apiResult.Code = "9999";
                return BadRequest(apiResult);
            }

            return Ok(apiResult);
        }

        [HttpPost]
        public async Task<ActionResult<ApiResult<string>>> CheckJwt()
        {
            var apiResult = new ApiResult<string>();
            ErrorCode errorCode = new ErrorCode();
            try
            {
                var context = this.ControllerContext.HttpContext;
                
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "*");
                context.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
                
                var claims = User.Claims.Select(p => new { p.Type, p.Value }).ToList();

                // Each field takes the first claim of its type, or null if there is none. exp and
                // nbf are parsed with Convert.ToInt32 and become 0 when absent, and a non-numeric
                // value throws into the catch.
                myUser = new JwtGet()
                {
                    // 用戶帳號
                    account = User.Claims.Where(a => a.Type == "account").Select(e => e.Value).FirstOrDefault(),
                    // 電子信箱
                    email = User.Claims.Where(a => a.Type == "email").Select(e => e.Value).FirstOrDefault(),
                    // 用戶名
                    full_name = User.Claims.Where(a => a.Type == "full_name").Select(e => e.Value).FirstOrDefault(),
                    // JWT時效
                    exp = User.Claims.Where(a => a.Type == "exp").Select(e => Convert.ToInt32(e.Value)).FirstOrDefault(),
                    // JWT生效時間
                    nbf = User.Claims.Where(a => a.Type == "nbf").Select(e => Convert.ToInt32(e.Value)).FirstOrDefault(),
                    // 用戶ID
                    userinfo_guid = User.Claims.Where(a => a.Type == "userinfo_guid").Select(e => e.Value).FirstOrDefault()
                };

                // An exp of 0 means no exp claim was found, which is taken as an invalid token;
                // the reply code is then "5000" (無效的JWT).
                if (myUser.exp == 0)
                {
                    jwt_str = "Jwt Token不合法";
                    jwtlife = false;
                }
                else
                {
                    EDFunction eDFunction = new EDFunction();
                    // The account is AES-encrypted before it is stored in session under the key
                    // MyApiAccount.
                    HttpContext.Session.SetString("MyApiAccount", eDFunction.AESEncrypt(myUser.account));
                }

                // The reply body is the ErrorCode object, not an ApiResult, so only Code is set.
                errorCode.Code = jwtlife ? "0000" : "5000"; // 成功 / 無效的JWT
            }
            catch (Exception e)
            {
                errorCode.Code = "9999"; // 內部錯誤
                // myUser is still null if the exception came before it was assigned.
                string user = JsonSerializer.Serialize(myUser?.account);
                logger.LogError("【Login/Index - 登入資訊】" + user);
                logger.LogError("【Login/Index】" + e.Message);

                // The error path also answers 200, with Code 9999 in the body.
                return Ok(errorCode);
            }

            return Ok(errorCode);
        }

        [HttpPost("api/GetLogo")]
        public async Task<ApiResult<string>> GetLogo()
        {
            var apiResult = new ApiResult<string>();

            try
            {
                // The query has no parameters and reads the value whose system_type is 'logo'.
                var sql = $@"select system_value from variable where system_type = 'logo'";
                var logo = await backendRepository.GetOneAsync<string>(sql);
                
                // Code is 0000 even if no logo row exists, and Data then holds whatever
                // GetOneAsync returns for no match.
                apiResult.Code = "0000";
                apiResult.Data = logo;
            }
            catch(Exception e)
            {
                apiResult.Code = "9999";
                apiResult.Msg = "系統內部錯誤，請聯絡管理者。";

                // The log tag reuses Login/Index, not the name of this action.
                logger.LogError("【Login/Index】" + e.Message);
            }


            return apiResult;
        }

    }
}
