/*
 * Checks two energy endpoints against rows the tests seed into the variable table through
 * AppFixture. One test reads back a meter-to-subsystem map with its tag, priority and remark. The
 * other lists demand-response values and then edits them in a batch.
 */
using Xunit;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class EnergyTests
    {
        private readonly AppFixture app;
        public EnergyTests(AppFixture app) => this.app = app;

        [Fact]
        public async Task MeterToSubsystemMap()
        {
            // An eight-hex-digit suffix keeps the key unique, so the Single lookups below find
            // only this test's row even when other tests share the database.
            string key = "M" + Guid.NewGuid().ToString("N")[..8];
            await AppFixture.Execute("INSERT INTO variable (system_type, system_key, system_value, system_priority, system_remark) VALUES ('meter_for_subsystem', @key, 'H_Z1', 3, '空調')", new { key });
            var row = (await app.Post("api/Energe/GetElecBySubSysTag", new { }))["data"].Single(x => (string)x["mainSubTag"] == key);
            Assert.Equal(new[] { "H_Z1", "3", "空調" }, new[] { "system_device_tag", "priority", "system_remark" }.Select(k => (string)row[k]));
        }

        [Fact]
        public async Task DemandResponseSettingsAreShownAndEdited()
        {
            string key = "DR" + Guid.NewGuid().ToString("N")[..8];
            await AppFixture.Execute("INSERT INTO variable (system_type, system_key, system_value) VALUES ('automated_demand_response', @key, '100')", new { key });
            Assert.Equal("100", (string)(await app.Post("api/Energe/GetAutDemVal", new { }))["data"].Single(x => (string)x["system_key"] == key)["system_value"]);

            // The second entry names a key that was never inserted; the batch is still expected to
            // succeed and to create no row for it, since the LIKE query would otherwise match two
            // rows.
            var edit = await app.Post("api/Energe/EdiAutDemVal", new[] { new { system_key = key, system_value = "500" }, new { system_key = key + "-none", system_value = "1" } });
            Assert.Equal(("0000", "編輯成功"), ((string)edit["code"], (string)edit["msg"]));
            var rows = await AppFixture.Query<(string, string, string)>("SELECT system_key, system_value, updated_by FROM variable WHERE system_key LIKE @like", new { like = key + "%" });
            Assert.Equal((key, "500", "6C1B0F2E-9D4A-4B3C-8E7F-1A2B3C4D5E6F"), rows.Single());
        }
    }
}
