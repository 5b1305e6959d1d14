/*
 * Signs in as admin, then checks that the returned token opens a gated action, that a wrong
 * password and a missing token give their expected codes, and that the logo comes from the
 * variable table. All tests go through the shared AppFixture. They share its database with every
 * other class in the "app" collection, which xUnit runs one after another rather than in parallel.
 */
using Xunit;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class LoginTests
    {
        private readonly AppFixture app;
        public LoginTests(AppFixture app) => this.app = app;

        [Fact]
        public async Task SignInGivesATokenThatAGatedActionAccepts()
        {
            var login = await app.Post("api/Login", new { account = "admin", password = "admin123" }, null);
            Assert.Equal("0000", (string)login["code"]);
            // The token is passed as the third argument so getUserFull answers for the account
            // that just signed in.
            var token = (string)login["data"]["token"];

            var user = await app.Post("api/getUserFull", new { }, token);
            Assert.Equal("admin", (string)user["user"]["account"]);
            Assert.NotNull((string)user["user"]["email"]);
        }

        [Fact]
        public async Task WrongPasswordGives9998()
        {
            var login = await app.Post("api/Login", new { account = "admin", password = "wrong" }, null);
            Assert.Equal("9998", (string)login["code"]);
        }

        [Fact]
        public async Task CheckJwtAcceptsTheToken()
        {
            var check = await app.Post("Login/CheckJwt", new { });
            Assert.Equal("0000", (string)check["code"]);
        }

        [Fact]
        public async Task CheckJwtWithoutATokenGives5000()
        {
            // The explicit null token is the only difference from the call in
            // CheckJwtAcceptsTheToken.
            var check = await app.Post("Login/CheckJwt", new { }, null);
            Assert.Equal("5000", (string)check["code"]);
        }

        [Fact]
        public async Task GetLogoAnswersTheLogoRow()
        {
            // The logo row is written first so the expected value does not depend on seed data;
            // the row is left changed afterwards.
            await AppFixture.Execute("UPDATE variable SET system_value = 'test-logo.png' WHERE system_type = 'logo'");
            var logo = await app.Post("api/GetLogo", new { }, null);
            Assert.Equal("0000", (string)logo["code"]);
            Assert.Equal("test-logo.png", (string)logo["data"]);
        }

        [Fact]
        public async Task GatedActionWithoutTokenAnswers401()
        {
            var answer = await app.Post("User/UserManagerList", new { }, null);
            // The 401 is read from the statusCode field of the JSON body, not from the HTTP
            // response status.
            Assert.Equal(401, (int)answer["statusCode"]);
        }
    }
}
