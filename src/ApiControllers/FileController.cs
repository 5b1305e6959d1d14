/*
 * Streams files from folders under wwwroot to callers holding a JWT. Download serves graph and
 * operation uploads chosen by a type query value and reads the bearer token from the Authorization
 * header. DownloadFile serves Excel workbooks from wwwroot/excel and validates a token passed in
 * the query string against the app's JWT bearer settings. Both resolve the requested name against
 * a base folder and use IsInsideFolder to reject paths whose full form lands outside it.
 * DroZonUplFile echoes the uploaded form files back in a JSON body.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using FrontendWebApi.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Repository.BackendRepository.Interface;
using Repository.FrontendRepository.Interface;


namespace FrontendWebApi.ApiControllers
{
    public class FileController : MyBaseApiController<GraphManageController>
    {
        private readonly IBackendRepository backendRepository;

        private readonly IFrontendRepository frontendRepository;
        private string graphManageFileSaveAsPath = "";
        private string operationFileSaveAsPath = "";
        public FileController(IBackendRepository backendRepository, IFrontendRepository frontendRepository)
        {
            this.backendRepository = backendRepository;
            this.frontendRepository = frontendRepository;
            // Both roots are built from Directory.GetCurrentDirectory(), so they point at wwwroot
            // only when the process runs from the content root.
            graphManageFileSaveAsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "upload","graph_manage");
            operationFileSaveAsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "upload","operation");
        }


        /// <summary>
        /// 原本程式變數檔案下載功能
        /// </summary>
        /// <param name="type"></param>
        /// <param name="savename"></param>
        /// <returns></returns>
        public ActionResult Download([FromQuery] string type, string savename)
        {
            string downloadFile = "";
            // Any other type leaves downloadFile empty, so File.Exists fails and the action
            // returns null.
            if (type== "graph")
            {
                downloadFile = Path.Combine(graphManageFileSaveAsPath, savename);
                if (!IsInsideFolder(graphManageFileSaveAsPath, downloadFile))
                {
                    return null;
                }
            }else if (type == "operation")
            {
                downloadFile = Path.Combine(operationFileSaveAsPath, savename);
                if (!IsInsideFolder(operationFileSaveAsPath, downloadFile))
                {
                    return null;
                }
            }

            if (System.IO.File.Exists(downloadFile) && downloadFile != "")
            {

                try
                {
                    var authHeader = this.HttpContext.Request.Headers["Authorization"];
                    // A header without "Bearer " splits into one element, so [1] throws and the
                    // catch returns null.
                    var AccessToken = authHeader.ToString().Split("Bearer ")[1];
                    var tokenHandler = new JwtSecurityTokenHandler();
                    // ReadJwtToken parses the token's contents; malformed input throws and ends in
                    // the catch.
                    JwtSecurityToken jwtToken = tokenHandler.ReadJwtToken(AccessToken);
                    if (jwtToken == null)
                    {
                        return Unauthorized(HttpStatusCode.Unauthorized);
                    }
                    else
                    {
                        if (!System.IO.File.Exists(downloadFile))
                        {
                            return NotFound("找不到文件");
                        }

                        // Turning off response buffering lets large files stream straight to the
                        // client instead of being held in memory first.
                        var feature = HttpContext.Features.Get<IHttpResponseBodyFeature>();
                        feature?.DisableBuffering();

                        // FileShare.Read lets other readers open the file meanwhile; the
                        // FileStreamResult disposes fs once the response is written.
                        var fs = new FileStream(downloadFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                        var result = this.File(fs, "application/octet-stream");
                        return result;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 新程式使用檔案下載功能
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        [HttpGet("api/df")]
        public ActionResult DownloadFile(string path, string fileName, string token)
        {

            JwtSecurityToken jwtToken;
            try
            {
                // Takes the TokenValidationParameters registered for the JwtBearer scheme, so this
                // query-string token faces the same checks as a normal authenticated request.
                var parameters = HttpContext.RequestServices.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters;
                new JwtSecurityTokenHandler().ValidateToken(token, parameters, out SecurityToken validatedToken);
                jwtToken = validatedToken as JwtSecurityToken;
            }
            catch (Exception)
            {
                // Any validation failure, such as an expired or null token, is folded into null
                // and answered with 401.
                jwtToken = null;
            }

            if (jwtToken == null)
            {
                return Unauthorized(HttpStatusCode.Unauthorized);
            }

            if (fileName == null)
            {
                return NotFound("找不到文件");

            }

            var excelRootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "excel");
            // path may name a subfolder and fileName is placed under it; a rooted argument makes
            // Path.Combine discard the earlier parts, and IsInsideFolder then rejects the result.
            var containerPath = Path.Combine(excelRootPath, path);
            var filePath = Path.Combine(containerPath, fileName);

            if (!IsInsideFolder(excelRootPath, filePath) || !System.IO.File.Exists(filePath))
            {
                return NotFound("找不到文件");
            }

            // The whole workbook is read into memory and sent with the xlsx content type, using
            // fileName as the download name.
            return File(System.IO.File.ReadAllBytes(filePath), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);

           
        }

        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            // Appending one separator after trimming keeps sibling folders out: with base
            // "/a/excel", "/a/excel2/f" fails the prefix "/a/excel/". GetFullPath resolves "..",
            // so "/a/excel/../x" becomes "/a/x" and fails too. The ordinal comparison is
            // case-sensitive.
            var root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(root, StringComparison.Ordinal);
        }

        [HttpPost("api/Upload")]
        public ActionResult DroZonUplFile()
        {
         
            var files = HttpContext.Request.Form.Files;


            // Form.Files is serialized into the response as given; this action writes nothing to
            // disk.
            return Json(new { code = "0000", data = HttpContext.Request.Form.Files });
        }
    }
}
