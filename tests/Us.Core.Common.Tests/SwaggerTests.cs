using System.Text.Json.Nodes;

namespace Us.Core.Common.Tests
{
    public class SwaggerTests(UsWebFactory factory) : IClassFixture<UsWebFactory>
    {
        private static async Task<JsonNode> UsDoc(UsWebFactory web)
            => JsonNode.Parse(await web.CreateClient().GetStringAsync("/swagger/us/swagger.json"));

        [Fact]
        public async Task GroupDocument_HoldsExportedActionsOnly_AndUiListsGroup()
        {
            var paths = (await UsDoc(factory))["paths"].AsObject();
            Assert.Equal(["/default/demo"], paths.Select(p => p.Key));
            Assert.Contains("/swagger/us/swagger.json", await factory.CreateClient().GetStringAsync("/swagger/index.js"));
        }

        [Fact]
        public async Task QueryAndBody_FromAttributes_WithXmlDescriptionsLowerCaseAndStringDates()
        {
            var doc = await UsDoc(factory);
            var post = doc["paths"]["/default/demo"]["post"];
            var parameters = post["parameters"].AsArray();
            Assert.Equal(["name", "time", "remark"], parameters.Select(p => (string)p["name"]));
            Assert.Equal("名称", (string)parameters[0]["description"]);
            Assert.Equal("示例数据", (string)post["requestBody"]["description"]);
            var time = doc["components"]["schemas"]["UsDemoDto"]["properties"]["time"].AsObject();
            Assert.Equal("string", (string)time["type"]);
            Assert.False(time.ContainsKey("format"));
        }

        [Fact]
        public async Task ExportForAI_InlinesRefs_AndKeepsJsonMediaTypesOnly()
        {
            using var ai = new UsWebFactory { Settings = { ["SwaggerExportAI"] = "true" } };
            var post = (await UsDoc(ai))["paths"]["/default/demo"]["post"];
            Assert.DoesNotContain("$ref", post.ToJsonString());
            Assert.Equal(["text/json"], post["responses"]["200"]["content"].AsObject().Select(c => c.Key));
            Assert.Equal("string", (string)post["requestBody"]["content"]["application/json"]["schema"]["properties"]["time"]["type"]);
        }
    }
}
