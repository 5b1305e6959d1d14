/*
 * Builds a signed JWT for a logged-in user and defines the small models passed in and out.
 * GenerateToken reads the issuer, signing key and lifetime from the JwtSettings configuration
 * section. It adds issuer, expiry and not-before claims plus the four JwtLogin fields, signs them
 * with HMAC-SHA256, and serializes the token. It returns the compact string in a TnToken together
 * with the lifetime in seconds.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace FrontendWebApi.Jwt
{
    public class JwtHelpers : IJwtHelpers
    {
        /// <summary>
        /// Read on every GenerateToken call rather than copied into fields, so each token uses the
        /// settings current at that moment.
        /// </summary>
        private readonly IConfiguration _configuration;
        public JwtHelpers(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public TnToken GenerateToken(JwtLogin login)
        {
            var issuer = _configuration.GetValue<string>("JwtSettings:Issuer");///< Issuer
            var signKey = _configuration.GetValue<string>("JwtSettings:SignKey");///< SignKey
            // GetValue<int> yields 0 when the key is missing, which gives a token whose exp equals
            // its issue time.
            var jwtLifeSeconds = _configuration.GetValue<int>("JwtSettings:JwtLifeSeconds");///< Token lifetime in seconds

            ///< 設定要加入到JWT Token中的聲明資訊(Claims)
            var claims = new List<Claim>();

            ///< Issuer (iss 須為 string)
            claims.Add(new Claim("iss", issuer));
            ///< Expiration Time：此 Token 到期時間, (Unix Time (seconds))
            claims.Add(new Claim("exp", DateTimeOffset.UtcNow.AddSeconds(jwtLifeSeconds).ToUnixTimeSeconds().ToString() ));
            ///< Not Before：此 Token 發行時間
            claims.Add(new Claim("nbf", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()));

            ///< 從datetbase輸入撈到的資料，目前都是字串
            claims.Add(new Claim("userinfo_guid", login.userinfo_guid));
            // Claim's constructor rejects a null value, so userinfo_guid, account, full_name and
            // email must all be set or this method throws ArgumentNullException.
            claims.Add(new Claim("account", login.account));           
            claims.Add(new Claim("full_name", login.full_name));
            claims.Add(new Claim("email", login.email));

            ///< 從設定檔取得SignKey
            var key = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(signKey));

            ///< 設定加密演算法HmacSha256
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            ///< 產生JWT
            var token = new JwtSecurityToken(
                issuer: issuer,
                claims: claims,
                notBefore: DateTime.Now,
                expires: DateTime.Now.AddSeconds(jwtLifeSeconds),
                signingCredentials: creds
            );
            // WriteToken serializes header, payload and HMAC signature into the dot-separated
            // compact form that clients send back.
            var jwt = new JwtSecurityTokenHandler().WriteToken(token);

            TnToken jwtTnToken = new TnToken();
            jwtTnToken.token = jwt;
            // Scheme name returned alongside the token string.
            jwtTnToken.type = "bearer";
            //過期時間也是 int ，但存在token裡面會是字串，需要轉換
            jwtTnToken.expires = jwtLifeSeconds;

            return jwtTnToken;
        }
    }

    /// <summary> JWT設定 </summary>
    public class JwtSettings
    {
        /// <summary>
        /// Same names as the JwtSettings keys GenerateToken reads by path; JwtLifeSeconds has no
        /// property here.
        /// </summary>
        public string Issuer { get; set; }
        public string SignKey { get; set; }
    }

    public class TnToken
    {
        public string token { get; set; }
        public string type { get; set; }
        /// <summary>
        /// A duration, not an absolute time: 3600 means one hour after issue, counted by the client
        /// from when it received the token.
        /// </summary>
        public int expires { get; set; }
    }

    public class UserInfo
    {
        public int CustomerNo { get; set; }

        public string AreaCode { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// Its four string fields become same-named claims in GenerateToken.
    /// </summary>
    public class JwtLogin
    {
        public string userinfo_guid { get; set; }
        public string account { get; set; }
        public string full_name { get; set; }
        public string email { get; set; }
    }

    /// <summary>
    /// Adds nbf and exp as int Unix seconds, matching the claim names GenerateToken writes.
    /// </summary>
    public class JwtGet : JwtLogin
    {
        public int nbf { get; set; }
        public int exp { get; set; }
    }


}
