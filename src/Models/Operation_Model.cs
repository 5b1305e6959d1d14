/*
 * Holds request and response models for maintenance records, rescue devices, users, roles and
 * permissions, plus helpers for hashing, symmetric encryption, API results and folders. Several
 * models expose read-only label properties that build a small dictionary on each read to map a
 * numeric code to display text. EDFunction offers keyed HMAC-SHA256 hashing and paired DES and AES
 * encrypt/decrypt methods. Each of these four returns its input unchanged when anything throws.
 * ApiResult<T> carries a code, message, payload and optional JWT, and resolves the message through
 * ErrorCode when it equals the code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Hosting;
using Repository.Models;

namespace FrontendWebApi.Models
{
    /// <summary>
    /// One maintenance or repair record; work_type and status are stored as byte codes and turned
    /// into text by the label properties below.
    /// </summary>
    public class Operation_Record : Actor
    {
        public int id { get; set; }
        public Nullable<byte> deleted { get; set; }
        public string formId { get; set; }
        public string location { get; set; }
        public string location_code { get; set; }
        public string device_system_category_layer2 { get; set; }
        public string device_system_category_layer3 { get; set; }
        public byte work_type { get; set; }
        public string error_code { get; set; }
        public string fix_do { get; set; }
        public string fix_do_code { get; set; }
        public int fix_firm { get; set; }
        public byte status { get; set; }
        public string work_person_id { get; set; }
        public Nullable<System.DateTime> start_time { get; set; }
        public Nullable<System.DateTime> end_time { get; set; }
        public Nullable<System.DateTime> work_time { get; set; }
        public Nullable<System.DateTime> finish_time { get; set; }
        public string notice { get; set; }
        public string description { get; set; }

        /// <summary>
        /// Built anew on each read; GetValueOrDefault returns null for a code without an entry, so
        /// work_type 0 yields null rather than an exception.
        /// </summary>
        public string work_type_name
        {
            get
            {
                Dictionary<byte, string> dict = new Dictionary<byte, string>();
                {
                    dict.Add(1,"保養");
                    dict.Add(2,"維修");
                };

                return dict.GetValueOrDefault(this.work_type);
            }
        }


        public string status_name
        {
            get
            {
                Dictionary<byte, string> dict = new Dictionary<byte, string>();
                {
                    dict.Add(0, "未完成");
                    dict.Add(1, "完成");
                    dict.Add(2, "未完成-過期");
                    dict.Add(3, "完成-過期");
                };

                // The indexer throws KeyNotFoundException for a status outside 0 to 3, so reading
                // this on a record with status 4 fails, for example during serialization.
                return dict[this.status];
            }
        }

        /// <summary>
        /// These have no setter and no constructor assigns them here, so they stay null unless
        /// filled by reflection.
        /// </summary>
        public string device_name { get;}
        public string device_area_tag { get;}
        public string device_building_tag { get;}
        public string device_floor_tag { get;}
        public string user_full_name { get;}
        public List<Operation_Record_File> lorf { get; set; }

    }
    public class Operation_Record_File : Actor
    {
        public int id { get; set; }
        public byte deleted { get; set; }
        public int record_id { get; set; }
        /// <summary>
        /// Bound from multipart form data; the two name fields are separate plain strings.
        /// </summary>
        public IFormFile file { get; set; }
        public string ori_file_name { get; set; }
        public string save_file_name { get; set; }
    }

    public class Find_Sub_List
    {
        public List<string> main_system_tag { get; set; }
    }

    public class ExportExcel
    {
        /// <summary>
        /// All three filters are nullable, so a request may leave out any of them.
        /// </summary>
        public byte? work_type { get; set; }
        public DateTime? startdate { get; set; }
        public DateTime? enddate { get; set; }
    }



    public  class RescueDevice
    {
        public string rescue_device_guid { get; set; }
        public string rescue_device_id { get; set; }
        public string floor_guid { get; set; }
        public string floor_name { get; set; }
        public  string location { get; set; }
    }
    public class SaveFireExtinguisher
    {
        public string guid{ get; set; }
        public string location{ get; set; }
    }

    public class RescueDeviceTableUse
    {
        public string build { get; set; }
        public List<string> floors { get; set; }
        public byte kind { get; set; }
    }

    public class ImportRescueDevice
    {
        public IFormFile import_file { get; set; }
        public byte kind{ get; set; }
        public string building{ get; set; }
    }
    
    public  class RescueDeviceTable
    {
        public string rescue_device_guid { get; set; }
        public string rescue_device_id { get; set; }
        public string building_guid { get; set; }
        public string floor_guid { get; set; }
        public string floor_name { get; set; }
        public string location { get; set; }
    }
    public class Excel
    {
        public string build { get; set; }
        public byte kind { get; set; }
        public string buildname { get; set; }
    }

    /// <summary>
    /// The AES methods hash these strings before use, so their text length does not have to match
    /// an AES key or block size.
    /// </summary>
    public class EDFunctionKey
    {
        public string AES_KEY { get { return "CHANGEME"; } } // AES金鑰
        public string AES_IV { get { return "CHANGEME"; } } // AES向量
    }

    public class EDFunction
    {
        /// <summary>
        /// A separate key holder per EDFunction instance; both AES methods read from it.
        /// </summary>
        private EDFunctionKey EDFunctionKey = new EDFunctionKey();
        /// <summary>
        /// Key for the HMAC in GetSHA256Encryption, so the result is a keyed MAC, not a plain
        /// SHA-256 digest.
        /// </summary>
        private const string SHA256_KEY = "CHANGE_ME_HMAC_KEY";
        /// <summary>
        /// DES takes exactly 8 key bytes and an 8-byte IV; with ASCII encoding each string must be
        /// 8 characters, or CreateEncryptor throws and the catch returns the input.
        /// </summary>
        private const string DES_KEY = "CHANGEME";
        private const string DES_IV = "CHANGEME";
        //SHA256
        public string GetSHA256Encryption(string text)
        {
            var result = string.Empty;
            // Encoding.Default is UTF-8 on .NET Core but the system ANSI code page on .NET
            // Framework, so the same text can hash differently across runtimes.
            var key = System.Text.Encoding.Default.GetBytes(SHA256_KEY);
            using (var hmac = new HMACSHA256(key))
            {
                var file = System.Text.Encoding.Default.GetBytes(text);
                var hash = hmac.ComputeHash(file);
                // The 32-byte MAC becomes a 44-character Base64 string; equal text gives equal
                // output, so it can be compared with a stored value.
                result = Convert.ToBase64String(hash);
            }
            return result;
        }

        //DES 加密
        public string DESEncrypt(string text)
        {
            try
            {
                var key = Encoding.ASCII.GetBytes(DES_KEY);
                var iv = Encoding.ASCII.GetBytes(DES_IV);
                // Plaintext is encoded as UTF-16, two bytes per character, so DESDecrypt must
                // decode with the same encoding; "ab" becomes 4 bytes, padded to one 8-byte block.
                var rgbKey = Encoding.Unicode.GetBytes(text);

                //des描述器，沒有自訂參數為預設參數
                var des = new DESCryptoServiceProvider();

                MemoryStream ms = new MemoryStream();
                var cs = new CryptoStream(ms, des.CreateEncryptor(key, iv), CryptoStreamMode.Write);
                cs.Write(rgbKey, 0, rgbKey.Length);
                // Writes the padded last block; without it ms.ToArray would miss the tail of the
                // ciphertext.
                cs.FlushFinalBlock();

                //取得加密結果(寫在byte裏)
                var ds = ms.ToArray();

                //加密用物件的關閉和釋放
                cs.Close();
                ms.Close();

                //Base64就是轉成純文字格式回傳
                return Convert.ToBase64String(ds);
            }
            catch
            {
                // Any failure, including a null text, returns the original argument, so the result
                // alone does not show whether encryption happened.
                return text;
            }
        }

        //DES 解密
        public string DESDecrypt(string text)
        {
            try
            {
                var key = Encoding.ASCII.GetBytes(DES_KEY);
                var iv = Encoding.ASCII.GetBytes(DES_IV);
                // Non-Base64 input throws here and the catch returns it unchanged, so plain text
                // passed in comes back as is.
                var rgbKey = Convert.FromBase64String(text);

                var des = new DESCryptoServiceProvider();

                MemoryStream ms = new MemoryStream();
                var cs = new CryptoStream(ms, des.CreateDecryptor(key, iv), CryptoStreamMode.Write);

                cs.Write(rgbKey, 0, rgbKey.Length);
                cs.FlushFinalBlock();

                var ds = ms.ToArray();
                cs.Close();
                ms.Close();

                // Decodes as UTF-16 to match DESEncrypt; output from AESEncrypt would not
                // round-trip here.
                return Encoding.Unicode.GetString(ds);
            }
            catch
            {
                return text;
            }
        }

        public string AESEncrypt(string text)
        {
            string strAES = "";
            try
            {
                //密碼管理(key)與向量(iv)初始化
                AesCryptoServiceProvider AES = new AesCryptoServiceProvider();
                MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
                SHA256CryptoServiceProvider SHA256 = new SHA256CryptoServiceProvider();
                // SHA-256 of the key text gives 32 bytes, which selects AES-256; MD5 of the IV
                // text gives 16 bytes, the AES block size.
                byte[] key = SHA256.ComputeHash(Encoding.UTF8.GetBytes(EDFunctionKey.AES_KEY));
                byte[] iv = MD5.ComputeHash(Encoding.UTF8.GetBytes(EDFunctionKey.AES_IV));

                // UTF-8 here versus UTF-16 in the DES methods, so AESDecrypt must decode with
                // UTF-8.
                byte[] toEncryptArray = Encoding.UTF8.GetBytes(text);

                //加密
                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, AES.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cStream.Write(toEncryptArray, 0, toEncryptArray.Length);
                        cStream.FlushFinalBlock();
                        // Taken after FlushFinalBlock so the padded final block is included in the
                        // Base64 result.
                        strAES = Convert.ToBase64String(mStream.ToArray());
                    }
                }
                return strAES;
            }
            catch
            {
                // Returns the plaintext unchanged on failure, as the DES methods do.
                return text;
            }
        }
        public string AESDecrypt(string text)
        {
            string strAES = "";
            try
            {
                //密碼管理(key)與向量(iv)初始化
                SymmetricAlgorithm AES = new AesCryptoServiceProvider();
                MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
                SHA256CryptoServiceProvider SHA256 = new SHA256CryptoServiceProvider();
                byte[] key = SHA256.ComputeHash(Encoding.UTF8.GetBytes(EDFunctionKey.AES_KEY));
                byte[] iv = MD5.ComputeHash(Encoding.UTF8.GetBytes(EDFunctionKey.AES_IV));

                // Invalid Base64 throws here, and a wrong key or bad padding throws at
                // FlushFinalBlock; either way the catch hands back the input text.
                byte[] toDecryptArray = Convert.FromBase64String(text);

                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, AES.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cStream.Write(toDecryptArray, 0, toDecryptArray.Length);
                        cStream.FlushFinalBlock();
                        strAES = Encoding.UTF8.GetString(mStream.ToArray());
                    }
                }
                return strAES;
            }
            catch
            {
                return text;
            }
        }
    }

    //  用於 apiresult<T>
    public class ApiResult<T>
    {
        /// <summary>
        /// str_jwt defaults to null, so a result built without a token carries none.
        /// </summary>
        public ApiResult(string str_jwt = null)
        {
            this.str_jwt = str_jwt;
        }

        /// <summary>
        /// Looked up by Msg's getter to turn a code into message text.
        /// </summary>
        private ErrorCode errorCode = new ErrorCode();
        public string Code { get; set; }
        private string msg = String.Empty;
        public string Msg 
        {
            get
            {
                // The stored message equals Code when Msg was set to null, since the setter then
                // copies Code. For example, Code = "E1" and then Msg = null stores "E1", and
                // reading Msg returns ErrorCode's text for "E1". Code must be set before Msg =
                // null, because the setter copies Code at that moment.
                if(this.msg == Code)
                {
                    return this.errorCode.GetString(Code);
                }
                else
                {
                    return this.msg;
                }
                
            } 
            set
            {
                if(value == null)
                {
                    this.msg = this.Code;
                }
                else
                {
                    this.msg = value;
                }
            }
        }
        public T Data { get; set; }
        public string str_jwt { get; set; }

    }

    public class FolderFunction
    {
        //可上傳的附件、圖資副檔名
        public static readonly HashSet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".dwg", ".zip"
        };

        /// <summary>
        /// With type 1 an existing folder is deleted with everything in it and recreated empty. Any
        /// other type leaves an existing folder as is, since Create on an existing directory does
        /// nothing. A missing folder is created in both cases, along with missing parent folders.
        /// </summary>
        public void CreateFolder(string folderPath, int type)
        {
            DirectoryInfo dir = new DirectoryInfo(folderPath);
            if (dir.Exists)
            {
                if (type == 1)
                {
                    dir.Delete(true);
                }            
                    dir.Create();          
            }
            else
            {
                dir.Create();
            }
        }

        public void DeleteFile(string filePath)
        {
            FileInfo delFile = new FileInfo(filePath);
            // A missing path is skipped without error.
            if (File.Exists(filePath))
            {
                delFile.Delete();
            }
        }
    }

    public class User : Actor
    {
        public string userinfo_guid { get; set; }
        public byte status { get; set; }
        public string account { get; set; }
        public string password { get; set; }
        public string full_name { get; set; }
        public string phone { get; set; }
        public string tel { get; set; }
        public string email { get; set; }
        /// <summary>
        /// A list of view names here, while AuthPage.ShowView and Auth_page.ShowView are single
        /// strings.
        /// </summary>
        public List<string> ShowView { get; set; }

    }

   

    public class Login
    {
        public string account { get; set; }
        public string password { get; set; }
    }

    #region 使用者管理頁面

    public class UserInfos : Actor
    {
        public string Userinfo_guid { get; set; }
        public byte Deleted { get; set; }
        public byte Status { get; set; }
        public string StatusText { 
            get
            {
                Dictionary<Int32, string> dict = new Dictionary<Int32, string>();
                {
                    dict.Add(0, "停權");
                    dict.Add(1, "正常");
                };

                // Status is a byte that widens to the Int32 key; any value other than 0 or 1
                // throws KeyNotFoundException when this property is read.
                return dict[this.Status];
            } 
        }
        public string Role_guid { get; set; }
        public string Full_name { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string Tel { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    // 使用者list
    public class UserManagerList : Actor
    {
        public string Userinfo_guid { get; set; }
        public string Full_name { get; set; }
        public string Role_full_name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Account { get; set; }
        /// <summary>
        /// Byte level value, also present on RoleManagerList.
        /// </summary>
        public byte Layer { get; set; }
    }

    // 權限list
    public class RoleManagerList : Actor
    {
        public string Role_guid { get; set; }
        public string Full_name { get; set; }
        public byte Layer { get; set; }
    }

    // 儲存使用者
    public class SaveUserManager
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Account { get; set; }
        public string Phone { get; set; }
        public string RoleId { get; set; }
    }

    // 權限下拉選單
    public class SimpleUser
    {
        public string Full_name { get; set; }
        public string Account { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Role_guid { get; set; }
    }

    #endregion

    #region 角色管理頁面

    // 新增角色
    public class PostRole
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class SimpleRole
    {
        public string Full_name { get; set; }
    }

    #endregion 

    #region 角色權限管理
    public class RoleAuthList : Actor
    {
        public string Role_guid { get; set; }
        public string AuthCode { get; set; }
        public string Role_full_name { get; set; }
        public int AuthType { get; set; }

        public string AuthTypeText
        {
            get
            {
                Dictionary<int, string> dict = new Dictionary<int, string>();
                {
                    dict.Add(1, "前台");
                    dict.Add(2, "後台");
                }

                // An AuthType other than 1 or 2 throws KeyNotFoundException whenever this property
                // is read.
                return dict[this.AuthType];


            }
        }
        public string MainName { get; set; }
        public string SubName { get; set; }
        public string Building_full_name { get; set; }
        
    }

    //更新角色權限
    public class PostRoleAuthFilter
    {
        public string SelectedRoleId { get; set; }
        /// <summary>
        /// Sent as a string, while RoleAuthList.AuthType is an int, so a consumer has to parse it.
        /// </summary>
        public string SelectedAuthType { get; set; }
        public string SelectedBuild { get; set; }
    }

    public class AuthPage
    {
        public string AuthCode { get; set; }
        public string MainName { get; set; }
        public string SubName { get; set; }
        public string ShowView { get; set; }
    }
    // 存角色功能
    public class PostSaveRoleAuth
    {
        public string SelectedRoleId { get; set; }
        /// <summary>
        /// Auth codes checked for the selected role.
        /// </summary>
        public List<string> SaveCheckAuth { get; set; }
    }

    //刪除角色功能
    public class PostDeleteRoleAuth
    {
        public string Id { get; set; }
        /// <summary>
        /// Together with Id, names the single role and auth-code pair to remove.
        /// </summary>
        public string AuthCode { get; set; }
    }

    #endregion

    #region 資料表

    /// <summary>
    /// Row model for the region's auth page data; AuthType is a byte here but an int in
    /// RoleAuthList, and created_at is a string rather than a DateTime.
    /// </summary>
    public class Auth_page
    {
        public string AuthCode { get; set; }
        public byte AuthType { get; set; }
        public string MainName { get; set; }
        public string SubName { get; set; }
        public string building_guid { get; set; }
        public string building_tag { get; set; }
        public string ShowView { get; set; }
        public string created_at { get; set; }
    }
    #endregion
}
