/*
 * Declares the token generator contract, which turns a JwtLogin into a TnToken.
 */
using FrontendWebApi;

namespace FrontendWebApi.Jwt
{
    public interface IJwtHelpers
    {
        TnToken GenerateToken(JwtLogin login);
    }
}
