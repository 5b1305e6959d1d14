/*
 * Configures the web application in three steps. The constructor copies database connection
 * settings into its DBConfig field and adds an assembly resolver. ConfigureServices registers MVC
 * with Newtonsoft JSON, the Forge client, CORS, logging, option bindings, repositories, JWT bearer
 * authentication and sessions. Configure then assembles the request pipeline. Pipeline order
 * matters here: session, routing, CORS, authentication and authorization must all precede
 * UseEndpoints so controllers see their effects.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.Loader;
using System.Text;
using FrontendWebApi.ApiControllers;
using FrontendWebApi.Jwt;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Repository.BackendRepository.Implement;
using Repository.BackendRepository.Interface;
using Repository.BaseRepository.Implement;
using Repository.BaseRepository.Interface;
using Repository.FrontendRepository.Implement;
using Repository.FrontendRepository.Interface;
using Repository.Helper;
using Repository.Models;

namespace FrontendWebApi
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            // The resolver registered just below returns the already loaded RestSharp assembly
            // whenever a lookup for that name fails. For every other name it returns null, so
            // normal load failure still applies. Registering it here puts it in place before
            // ConfigureServices touches the Forge client.
            Configuration = configuration;
            // Autodesk.Forge 1.7.0 參考 RestSharp 106.3.1.0, 改用已安裝的 RestSharp
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "RestSharp" ? typeof(RestSharp.RestClient).Assembly : null;

            // Fills the nested objects created by the field initializer, which runs before this
            // constructor body. A missing key leaves that property null.
            dBConfig.MSSqlDBConfig.Server = Configuration.GetValue<string>("DBConfig:MSSqlDBConfig:Server");
            dBConfig.MSSqlDBConfig.Port = Configuration.GetValue<string>("DBConfig:MSSqlDBConfig:Port");
            dBConfig.MSSqlDBConfig.Root = Configuration.GetValue<string>("DBConfig:MSSqlDBConfig:Root");
            dBConfig.MSSqlDBConfig.Password = Configuration.GetValue<string>("DBConfig:MSSqlDBConfig:Password");
            dBConfig.MSSqlDBConfig.Database = Configuration.GetValue<string>("DBConfig:MSSqlDBConfig:Database");


            dBConfig.MySqlDBConfig.Server = Configuration.GetValue<string>("DBConfig:MySqlDBConfig:Server");
            dBConfig.MySqlDBConfig.Port = Configuration.GetValue<string>("DBConfig:MySqlDBConfig:Port");
            dBConfig.MySqlDBConfig.Root = Configuration.GetValue<string>("DBConfig:MySqlDBConfig:Root");
            dBConfig.MySqlDBConfig.Password = Configuration.GetValue<string>("DBConfig:MySqlDBConfig:Password");
            dBConfig.MySqlDBConfig.Database = Configuration.GetValue<string>("DBConfig:MySqlDBConfig:Database");

        }
        /// <summary>
        /// Unlike the options binding in ConfigureServices, this instance is filled by hand.
        /// services.Configure&lt;DBConfig&gt; builds its own instance from the same section and
        /// does not use this field.
        /// </summary>
        public DBConfig dBConfig = new DBConfig()
        {
            MSSqlDBConfig = new MSSqlDBConfig(),
            MySqlDBConfig = new MySqlDBConfig()
        };

        public IConfiguration Configuration { get; }


        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Resolving JwtHelpers directly yields one shared instance. The IJwtHelpers
            // registration below yields a new instance on each resolution.
            services.AddSingleton<JwtHelpers>();

            // Newtonsoft serialization is what makes attributes such as the JsonProperty on
            // Alert.Created_at take effect in responses.
            services.AddControllersWithViews().AddNewtonsoftJson();

            // Both assignments are process-wide statics rather than container services, so they
            // apply to every request.
            Autodesk.Forge.Client.Configuration.Default.ApiClient = new Autodesk.Forge.Client.ApiClient(Configuration.GetValue<string>("Forge:BaseUrl"));
            OAuthController.ForgeSettings = Configuration.GetSection("Forge");

            services.AddCors(options =>
            {
                // Named policy applied later by UseCors with the same string, so the two names
                // must match.
                options.AddPolicy("CorsPolicy", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
            });

            // Add logging
            services.AddLogging(builder =>
            {
                // Categories starting with Microsoft, System or NToastNotify log only Warning and
                // above to the console. Other categories keep the default minimum.
                builder
                .AddFilter("Microsoft", LogLevel.Warning)
                .AddFilter("System", LogLevel.Warning)
                .AddFilter("NToastNotify", LogLevel.Warning)
                .AddConsole();
            });

            services.Configure<DBConfig>(Configuration.GetSection("DBConfig"));
            services.AddTransient<IDatabaseHelper, DatabaseHelper>();

            services.Configure<ObixApiConfig>(Configuration.GetSection("ObixApiConfig"));

            // Transient registrations create a new repository for each resolution.
            services.AddTransient<IBackendRepository, BackendRepository>();

            services.AddTransient<IFrontendRepository, FrontendRepository>();

            services.AddTransient<IBaseRepository, BaseRepository>();
            services.AddTransient<IJwtHelpers, JwtHelpers>();


            //增加JWT驗證的API設定
            services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                // With MapInboundClaims off, claim types stay as written in the token, so the name
                // and role claim URIs below must appear literally in issued tokens. The issuer
                // must equal JwtSettings:Issuer. The audience is not checked, and an exp claim is
                // required and enforced. The signing key is the UTF-8 bytes of
                // JwtSettings:SignKey.
                options.IncludeErrorDetails = true;
                options.MapInboundClaims = false;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    NameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                    RoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                    ValidateIssuer = true,
                    ValidIssuer = Configuration.GetValue<string>("JwtSettings:Issuer"),
                    RequireExpirationTime = true,
                    ValidateAudience = false,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Configuration.GetValue<string>("JwtSettings:SignKey"))),
                };
            });


            // GetValue<double> returns 0 when the key is absent, which then becomes the session
            // idle timeout.
            double loginExpireMinute = Configuration.GetValue<double>("LoginExpireMinute");

            services.AddSession(options =>
            {
                options.Cookie.Name = "WebApi.Session";//Cookie名稱
                options.IdleTimeout = TimeSpan.FromMinutes(loginExpireMinute);//登入後內閒置逾時時間
            });

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {

            // Adds a file provider for Information and above, with a date token in each file name.
            loggerFactory.AddFile("Logs/log-{Date}.txt", LogLevel.Information);

            // Development shows full exception pages. Other environments send errors to the Home
            // controller's Error action and add HSTS.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
                // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                app.UseHsts();
            }

            // Placed before routing and endpoints so controller actions can read and write session
            // data.
            app.UseSession();

            app.UseHttpsRedirection();
            app.UseStaticFiles();

            app.UseRouting();

            // Clears the handler's global claim-type mapping to match MapInboundClaims = false, so
            // both paths keep claim names unchanged.
            JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();

            // UseCors sits after UseRouting and before authentication, so preflight requests get
            // CORS headers before any token check. Authentication must run before authorization
            // for policies to see the user.
            app.UseCors("CorsPolicy");

            app.UseAuthentication();
            app.UseAuthorization();


            app.UseEndpoints(endpoints =>
            {

                // An empty path goes to the Login controller's Index action. "/Home/Error"
                // resolves to controller Home and action Error with no id.
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Login}/{action=Index}/{id?}");
            });

        }
    }
}
