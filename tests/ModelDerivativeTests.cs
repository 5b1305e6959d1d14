/*
 * Posts a job for each of two fixed URNs to the model-derivative jobs endpoint without a token. It
 * expects each answer to report "created" and to echo the same URN back.
 */
using Xunit;

namespace FrontendWebApi.Tests
{
    [Collection("app")]
    public class ModelDerivativeTests
    {
        private readonly AppFixture app;
        public ModelDerivativeTests(AppFixture app) => this.app = app;

        [Fact]
        public async Task EachPostedUrnComesBackAsACreatedJob()
        {
            foreach (var urn in new[] { "dXJuOmFkc2sub2JqZWN0czpvcy5vYmplY3Q6Yi9hLnJ2dA", "dXJuOmFkc2sub2JqZWN0czpvcy5vYmplY3Q6Yi9iLmR3Zw" })
            {
                // The URN goes in objectName while bucketKey stays "b" for both.
                var job = await app.Post("api/forge/modelderivative/jobs", new { bucketKey = "b", objectName = urn }, null);
                Assert.Equal("created", (string)job["result"]);
                Assert.Equal(urn, (string)job["urn"]);
            }
        }
    }
}
