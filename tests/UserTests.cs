/*
 * Covers accounts, roles and page permissions, the current-user endpoints, the main/sub-system
 * menu, the show_main_system switch and account sync. NewUser adds an account, reads its generated
 * password from the stored new-account message and signs in with it, so a test can call endpoints
 * as a user who holds only the pages its role was granted. Names come from Unique, so filters
 * match only the rows a test made. Tests that change shared rows (show_main_system, deleted flags)
 * restore them in finally blocks, since other classes in the "app" collection use the same
 * database.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class UserTests
    {
        private readonly AppFixture app;
        public UserTests(AppFixture app) => this.app = app;

        /// <summary>
        /// For example, Unique("R") gives "R1a2b3c4d".
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

        private async Task<string> NewRole(string name)
        {
            Assert.Equal("0000", (string)(await app.Post("User/SaveRole", new { Id = "0", Name = name }))["code"]);
            // The role's guid is looked up by its unique name; Single fails if two roles share it.
            return (await AppFixture.Query<string>("SELECT role_guid FROM role WHERE full_name = @name", new { name })).Single();
        }

        /// <summary>
        /// Adds an account through SaveUser and signs in with the password its new-account message carries.
        /// </summary>
        private async Task<(string guid, string token)> NewUser(string account, string roleGuid)
        {
            // Name is set to the account, which lets later tests filter the user list by Full_name
            // = account.
            var save = await app.Post("User/SaveUser", new { Id = "0", Name = account, Email = account + "@x.tw", Account = account, Phone = "0912", RoleId = roleGuid });
            Assert.Equal("0000", (string)save["code"]);
            // Single needs exactly one message addressed to the account, which a unique account
            // name gives.
            var content = (await AppFixture.Query<string>("SELECT message_content FROM message WHERE recipient_name = @account", new { account })).Single();
            // The password is the run of non-space characters after "您的新密碼為：" (full-width colon).
            // Without a match, Value is "" and the sign-in below fails.
            var password = Regex.Match(content, "您的新密碼為：(\\S+)").Groups[1].Value;
            Assert.Contains(app.StubUrl, content);
            var login = await app.Post("api/Login", new { account, password }, null);
            Assert.Equal("0000", (string)login["code"]);
            var guid = (await AppFixture.Query<string>("SELECT userinfo_guid FROM userinfo WHERE account = @account", new { account })).Single();
            return (guid, (string)login["data"]["token"]);
        }

        [Fact]
        public async Task AccountsAreAddedListedEditedAndDeleted()
        {
            var role = await NewRole(Unique("R"));
            var account = Unique("u");
            var (guid, _) = await NewUser(account, role);
            var again = await app.Post("User/SaveUser", new { Id = "0", Name = "x", Email = "x@x.tw", Account = account, Phone = "0", RoleId = role });
            // A second add with an existing account answers "9986".
            Assert.Equal("9986", (string)again["code"]);

            var list = await app.Post("User/UserManagerList", new { Full_name = account });
            var row = Assert.Single(list["data"]);
            Assert.Equal(guid, (string)row["userinfo_guid"]);
            Assert.Equal(account, (string)row["account"]);

            // Passing the user's guid as Id makes SaveUser edit that user instead of adding one.
            var edit = await app.Post("User/SaveUser", new { Id = guid, Name = account + "改", Email = "new@x.tw", Account = account, Phone = "0999", RoleId = role });
            Assert.Equal("0000", (string)edit["code"]);
            var one = await app.Post("User/GetOneUser", new { Id = guid });
            Assert.Equal(account + "改", (string)one["data"]["full_name"]);
            Assert.Equal("0999", (string)one["data"]["phone"]);
            Assert.Equal(role, (string)one["data"]["role_guid"]);

            Assert.Equal("0000", (string)(await app.Post("User/DeleteOneUser", new { Id = guid }))["code"]);
            Assert.Empty((await app.Post("User/UserManagerList", new { Full_name = account }))["data"]);
        }

        [Fact]
        public async Task RolesAreAddedListedEditedAndDeleted()
        {
            var name = Unique("R");
            var role = await NewRole(name);
            // The role is listed with Layer 1 here and checked gone with Layer 0 after the delete.
            var list = await app.Post("User/RoleManagerList", new { Layer = 1, Full_name = name });
            Assert.Equal(role, (string)Assert.Single(list["data"])["role_guid"]);

            Assert.Equal("0000", (string)(await app.Post("User/SaveRole", new { Id = role, Name = name + "改" }))["code"]);
            Assert.Equal(name + "改", (string)(await app.Post("User/GetOneRole", new { Id = role }))["data"]["full_name"]);

            Assert.Equal("0000", (string)(await app.Post("User/DeleteOneRole", new { Id = role }))["code"]);
            Assert.Empty((await app.Post("User/RoleManagerList", new { Layer = 0, Full_name = name }))["data"]);
        }

        [Fact]
        public async Task RolePermissionsAreGrantedListedAndRevoked()
        {
            var tag = Unique("B");
            // The building's full_name equals its tag, so building_full_name is expected to come
            // back as the tag.
            await AppFixture.Execute("INSERT INTO building (building_guid, building_tag, full_name, priority) VALUES (UUID(), @tag, @tag, 1)", new { tag });
            var codes = new[] { "PF" + tag + "1", "PF" + tag + "2" };
            foreach (var code in codes)
            {
                // AuthType 1 is what RoleAuthList is expected to show as "前台".
                await AppFixture.Execute("INSERT INTO auth_page (AuthCode, AuthType, MainName, SubName, building_tag) VALUES (@code, 1, 'M', @code, @tag)", new { code, tag });
            }
            var role = await NewRole(Unique("R"));
            var filter = new { SelectedRoleId = role, SelectedAuthType = "1", SelectedBuild = tag };

            var notYet = await app.Post("User/GetRoleNotAuthPageList", filter);
            // This answer is sorted before comparing, while RoleAuthList's order is compared as
            // returned; the codes already sort as "…1" then "…2".
            Assert.Equal(codes, notYet["data"].Select(p => (string)p["authCode"]).OrderBy(c => c));
            Assert.Equal("0000", (string)(await app.Post("User/SaveRoleAuth", new { SelectedRoleId = role, SaveCheckAuth = codes }))["code"]);
            Assert.Empty((await app.Post("User/GetRoleNotAuthPageList", filter))["data"]);

            var granted = (await app.Post("User/RoleAuthList", new { SelectedRoleId = role }))["data"];
            Assert.Equal(codes, granted.Select(p => (string)p["authCode"]));
            Assert.Equal("前台", (string)granted[0]["authTypeText"]);
            Assert.Equal(tag, (string)granted[0]["building_full_name"]);

            var pages = (await app.Post("User/AuthPageList", new { }))["data"];
            Assert.Contains(codes[0], pages.Select(p => (string)p["authCode"]));

            // DeleteOneRoleAuth removes one code by role Id, and DelDevSysRoleAuth removes a list
            // of codes by SelectedRoleId.
            Assert.Equal("0000", (string)(await app.Post("User/DeleteOneRoleAuth", new { Id = role, AuthCode = codes[0] }))["code"]);
            Assert.Equal(codes[1], (string)Assert.Single((await app.Post("User/RoleAuthList", new { SelectedRoleId = role }))["data"])["authCode"]);
            Assert.Equal("0000", (string)(await app.Post("User/DelDevSysRoleAuth", new { SelectedRoleId = role, SaveCheckAuth = new[] { codes[1] } }))["code"]);
            Assert.Empty((await app.Post("User/RoleAuthList", new { SelectedRoleId = role }))["data"]);
        }

        [Fact]
        public async Task CurrentUserIsTheTokensAccount()
        {
            var admin = (await AppFixture.Query<(string guid, string role)>("SELECT userinfo_guid, role_guid FROM userinfo WHERE account = 'admin'")).Single();
            // api/AddUser takes a form body, and with str "true" it answers the current account.
            Assert.Equal("admin", (string)(await app.PostForm("api/AddUser", new() { ["str"] = "true" }))["data"]["account"]);
            Assert.Equal(admin.guid, (string)(await app.Post("api/getUser", new { }))["userguid"]);
            Assert.Equal(admin.guid, (string)(await app.Post("api/getUserFull", new { }))["user"]["userinfo_guid"]);
            Assert.Equal(admin.role, (string)(await app.Post("User/GetUsrRolId", new { userinfo_guid = admin.guid }))["data"]);
        }

        /// <summary>
        /// A building, a main system with one sub system holding a device, a front page for that sub system,
        /// and a new account whose new role is granted the page.
        /// </summary>
        private async Task<(string tag, string main, string sub, string code, string guid, string token)> UserWithOnePage()
        {
            var tag = Unique("B");
            string main = Unique("M"), sub = Unique("S"), code = "PF" + tag;
            await AppFixture.Execute("INSERT INTO building (building_guid, building_tag, full_name, priority) VALUES (UUID(), @tag, @tag, 1)", new { tag });
            // LAST_INSERT_ID() in the same batch returns the new variable id, which the sub-system
            // row then uses as its system_parent_id.
            var mainId = (await AppFixture.Query<int>(@"INSERT INTO variable (system_type, system_key, system_value, system_priority) VALUES ('device_system_category_layer2', @main, @main, 1);
                SELECT LAST_INSERT_ID()", new { main })).Single();
            var subId = (await AppFixture.Query<int>(@"INSERT INTO variable (system_type, system_key, system_value, system_parent_id, system_priority) VALUES ('device_system_category_layer3', @sub, @sub, @mainId, 1);
                SELECT LAST_INSERT_ID()", new { sub, mainId })).Single();
            await AppFixture.Execute("INSERT INTO device (device_guid, device_number, full_name, device_serial_tag, device_building_tag, device_system_tag, device_name_tag) VALUES (UUID(), @sub, @sub, @sub, @tag, @main, @sub)", new { tag, main, sub });
            // ShowView stores the sub-system's variable id as text, tying the page to that
            // sub-system.
            await AppFixture.Execute("INSERT INTO auth_page (AuthCode, AuthType, MainName, SubName, building_tag, ShowView) VALUES (@code, 1, @main, @sub, @tag, @subId)", new { code, main, sub, tag, subId = subId.ToString() });
            var role = await NewRole(Unique("R"));
            Assert.Equal("0000", (string)(await app.Post("User/SaveRoleAuth", new { SelectedRoleId = role, SaveCheckAuth = new[] { code } }))["code"]);
            var (guid, token) = await NewUser(Unique("u"), role);
            return (tag, main, sub, code, guid, token);
        }

        [Fact]
        public async Task MainSubListsTheBuildingAndSystemsTheUserMaySee()
        {
            var u = await UserWithOnePage();
            foreach (var url in new[] { "User/GetMainSub", "api/GetMainSub" })
            {
                var menu = await app.Post(url, new { building_tag = u.tag }, u.token);
                Assert.Equal("0000", (string)menu["code"]);
                Assert.Equal(u.tag, (string)Assert.Single(menu["data"]["history_Builds"])["full_name"]);
                var main = Assert.Single(menu["data"]["history_Main_Systems"]);
                Assert.Equal(u.main, (string)main["main_system_tag"]);
                Assert.Equal(u.sub, (string)Assert.Single(main["history_Sub_systems"])["sub_system_tag"]);
                // Each route answers "0002" for an empty building_tag.
                Assert.Equal("0002", (string)(await app.Post(url, new { building_tag = "" }, u.token))["code"]);
            }
            var userMenu = await app.Post("User/GetMainSub", new { building_tag = u.tag }, u.token);
            // Only the User/ route is checked for auth_code on the sub-system entry.
            Assert.Equal(u.code, (string)userMenu["data"]["history_Main_Systems"][0]["history_Sub_systems"][0]["auth_code"]);
            Assert.Equal(new[] { u.code }, (await app.Post("User/GetUsrDevSys", new { userinfo_guid = u.guid }))["data"].Select(c => (string)c));
        }

        [Fact]
        public async Task FrontPagesAreThoseOfTheUsersRole()
        {
            var u = await UserWithOnePage();
            var pages = await app.Post("api/GetUsrFroList", new { }, u.token);
            Assert.Equal(u.code, (string)Assert.Single(pages["data"])["authCode"]);
        }

        [Fact]
        public async Task ShowMainSystemFollowsTheVariable()
        {
            // The current value is saved first so finally can put it back even if an assertion
            // fails.
            var before = (await AppFixture.Query<string>("SELECT system_value FROM variable WHERE system_type = 'show_main_system'")).Single();
            try
            {
                foreach (var value in new[] { "true", "false" })
                {
                    await AppFixture.Execute("UPDATE variable SET system_value = @value WHERE system_type = 'show_main_system'", new { value });
                    // Only the strings "true" and "false" are tried.
                    Assert.Equal(value == "true", (bool)(await app.Post("Utility/isShowMaiSys", new { }))["data"]);
                }
            }
            finally
            {
                await AppFixture.Execute("UPDATE variable SET system_value = @before WHERE system_type = 'show_main_system'", new { before });
            }
        }

        [Fact]
        public async Task SyncUserKeepsOnlyTheListedAccountsAndAddsNewOnes()
        {
            // Sync flags every unlisted account as deleted, including the seed accounts and other
            // tests' accounts. This snapshot lets finally bring all of them back.
            var kept = await AppFixture.Query<string>("SELECT userinfo_guid FROM userinfo WHERE deleted = 0");
            try
            {
                var role = await NewRole(Unique("R"));
                string listed = Unique("u"), unlisted = Unique("u"), added = Unique("s");
                await NewUser(listed, role);
                await NewUser(unlisted, role);
                // admin is listed so the account used by the other tests stays live.
                var sync = await app.Post("User/SyncUser", new[] { new { Account = "admin" }, new { Account = listed }, new { Account = added } });
                Assert.Equal("同步成功", (string)sync["data"]);

                var state = (await AppFixture.Query<(string account, int deleted, string role)>(
                    "SELECT account, deleted, role_guid FROM userinfo WHERE account IN ('admin', @listed, @unlisted, @added)",
                    new { listed, unlisted, added })).ToDictionary(r => r.account);
                Assert.Equal(0, state["admin"].deleted);
                Assert.Equal(0, state[listed].deleted);
                Assert.Equal(1, state[unlisted].deleted);
                // The added account is expected to be live and to hold this fixed role guid.
                Assert.Equal((0, "F127F501-A7BB-4C46-AB82-0809C1C8D2C1"), (state[added].deleted, state[added].role));
            }
            finally
            {
                await AppFixture.Execute("UPDATE userinfo SET deleted = 0 WHERE userinfo_guid IN @kept", new { kept });
            }
        }

        [Fact]
        public async Task SyncUserThatFailsPartWayLeavesTheAccountsAsTheyWere()
        {
            var kept = await AppFixture.Query<string>("SELECT userinfo_guid FROM userinfo WHERE deleted = 0");
            try
            {
                // A 300-character account is expected to fail with "9999" and leave the set of
                // live accounts unchanged, so none of the sync's writes may persist.
                var sync = await app.Post("User/SyncUser", new[] { new { Account = new string('a', 300) } });
                Assert.Equal("9999", (string)sync["code"]);
                Assert.Equal(kept.OrderBy(g => g), (await AppFixture.Query<string>("SELECT userinfo_guid FROM userinfo WHERE deleted = 0")).OrderBy(g => g));
            }
            finally
            {
                await AppFixture.Execute("UPDATE userinfo SET deleted = 0 WHERE userinfo_guid IN @kept", new { kept });
            }
        }
    }
}
