/*
 * Supplies a generic base controller whose action filter runs before each action. It adds CORS
 * headers, rebuilds the caller's identity from JWT claims into myUser, and blocks the request when
 * no expiry claim is present. When the token is close to expiring it issues a replacement. Derived
 * actions read jwtlife, jwt_str, myUser and the recorded route names. The logger and token helper
 * are resolved from the request's service provider.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using FrontendWebApi.Jwt;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FrontendWebApi.ApiControllers
{
    /// <summary>
    /// The self-referencing constraint lets ILogger&lt;T&gt; be typed by the concrete controller,
    /// so log entries carry the derived class as their category.
    /// </summary>
    public class MyBaseApiController<T> : Controller where T : MyBaseApiController<T>
    {
        private ILogger<T> _logger;
        protected JwtGet myUser;
        protected string jwt_str;
        public string controllerName;
        public string actionName;

        /// <summary>
        /// Resolved on first use and cached in _logger; when HttpContext is absent the null result
        /// is not cached, so a later call tries again.
        /// </summary>
        protected ILogger<T> Logger
        {
            get
            {
                ILogger<T> c = _logger;

                if (c == null)
                {
                    c = _logger = HttpContext?.RequestServices.GetService<ILogger<T>>();
                }
                return c;
            }
        }

        /// <summary>
        /// Looked up on every access rather than cached; needed only when a renewal token is
        /// generated.
        /// </summary>
        private IJwtHelpers jwt => HttpContext?.RequestServices.GetService<IJwtHelpers>();

        public string baseURL => HttpContext?.Request.Scheme + "://" + HttpContext?.Request.Host.ToString() + "/";

        /// <summary>
        /// Starts true and is cleared only when the exp claim is zero or missing; derived actions
        /// answer code 5000 when it is false.
        /// </summary>
        protected bool jwtlife = true;


        public string main_system_type = "device_system_category_layer2";
        public string sub_system_type = "device_system_category_layer3";
        public string forge_node_name_system_type = "forge_check_tag_id";

        public ErrorCode errorCode = new ErrorCode();

        public MyBaseApiController()
        {

        }

        [Authorize]
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            controllerName = this.ControllerContext.RouteData.Values["controller"].ToString();
            actionName = this.ControllerContext.RouteData.Values["action"].ToString();


            var ee = filterContext.HttpContext;
            // The headers are added before any claim check, so the unauthorized branch also
            // carries them.
            ee.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            ee.Response.Headers.Add("Access-Control-Allow-Headers", "*");
            ee.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
            FrontendWebApi.Models.EDFunction ed = new FrontendWebApi.Models.EDFunction();
            // Each string claim takes its first matching value, or null if absent; exp and nbf go
            // through Convert.ToInt32, so a missing claim yields 0 and a non-numeric one throws.
            myUser = new JwtGet
            {
                account = this.User.Claims.Where(a => a.Type == "account")
                .Select((e) =>
                {
                    return e.Value;
                }).FirstOrDefault(),
                email = this.User.Claims.Where(a => a.Type == "email")
               .Select((e) =>
               {
                   return e.Value;
               }).FirstOrDefault(),
                full_name = this.User.Claims.Where(a => a.Type == "full_name")
               .Select((e) =>
               {
                   return e.Value;
               }).FirstOrDefault(),
                exp = this.User.Claims.Where(a => a.Type == "exp")
               .Select((e) =>
               {
                   return Convert.ToInt32(e.Value);
               }).FirstOrDefault(),
                nbf = this.User.Claims.Where(a => a.Type == "nbf")
               .Select((e) =>
               {
                   return Convert.ToInt32(e.Value);
               }).FirstOrDefault(),
                userinfo_guid = this.User.Claims.Where(a => a.Type == "userinfo_guid")
               .Select((e) =>
               {
                   return e.Value;
               }).FirstOrDefault(),
            };

            // A zero exp covers both an absent claim and an anonymous caller; setting
            // filterContext.Result stops the action from running, and the reply is a JSON body
            // holding the Unauthorized status value.
            if (myUser.exp == 0)
            {
                //信息不正確
                jwt_str = "Jwt Token不合法";
                jwtlife = false;

                filterContext.Result = new JsonResult(new
                {
                    StatusCode = HttpStatusCode.Unauthorized,
                }); ;
            }
            else
            {
                // Renews when exp falls within 10 minutes of the current UTC epoch seconds.
                // Example: now 1,000,000 s, exp 1,000,500: 500 ≤ 600, so a new token is
                // issued. Otherwise jwt_str stays null.
                if (myUser.exp <= DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds())
                {
                    //產生jwt token
                    jwtlife = true;
                    // Only the four identity claims are copied into the new token request; exp and
                    // nbf are not carried over.
                    var userinfo = new JwtLogin()
                    {
                        account = myUser.account,
                        email = myUser.email,
                        full_name = myUser.full_name,
                        userinfo_guid = myUser.userinfo_guid,
                    };
                    jwt_str = jwt.GenerateToken(userinfo).token;
                }
            }

            base.OnActionExecuting(filterContext);
        }

    }
}
