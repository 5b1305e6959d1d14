/*
 * Maps fixed four-digit result codes to their message text.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace FrontendWebApi.Models
{
    public class ErrorCode
    {
        public string Code { get; set; }

        /// <summary>
        /// Returns the message stored for the given code, or a fixed fallback message when the code
        /// is absent. A null code throws ArgumentNullException from ContainsKey.
        /// </summary>
        public string GetString(string code)
        {
            if (errorrCode.ContainsKey(code))
            {
                return errorrCode[code];
            }
            return "查無代碼";
        }
        private Dictionary<string, string> errorrCode = new Dictionary<string, string>()
        {
            { "0000","成功" },
            { "0001","查無資料" },
            { "5000","無效的JWT" },
            { "9996", "查無該常用組合" },
            { "9997", "輸入條件不足，請重新確認輸入條件" },
            { "9998", "帳號或密碼輸入錯誤" },
            { "9999","系統內部錯誤，請聯絡管理者" }
        };

    }
}
