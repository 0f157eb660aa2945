/*
 * Checks the us Swagger group document: it must hold only exported actions, take query and body
 * parameters from the attributes with their XML descriptions, and use lowercase names and string
 * dates. It also checks the AI export mode, which inlines references and trims media types, both
 * through the host and by calling its filters directly.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common.Tests
{
    public class SwaggerTests(UsWebFactory factory) : IClassFixture<UsWebFactory>
    {
        /// <summary>
        /// Fetches and parses the us group's swagger.json from the given host.
        /// </summary>
        private static async Task<JsonNode> UsDoc(UsWebFactory web)
            => JsonNode.Parse(await web.CreateClient().GetStringAsync("/swagger/us/swagger.json"));

        [Fact]
        public async Task GroupDocument_HoldsExportedActionsOnly_AndUiListsGroup()
        {
            var paths = (await UsDoc(factory))["paths"].AsObject();
            // Hidden and Other from the test controller must be absent: the first has no export,
            // and the second exports to a different group.
            Assert.Equal(["/default/demo"], paths.Select(p => p.Key));
            Assert.Contains("/swagger/us/swagger.json", await factory.CreateClient().GetStringAsync("/swagger/index.js"));
        }

        [Fact]
        public async Task QueryAndBody_FromAttributes_WithXmlDescriptionsLowerCaseAndStringDates()
        {
            var doc = await UsDoc(factory);
            var post = doc["paths"]["/default/demo"]["post"];
            var parameters = post["parameters"].AsArray();
            // Query parameters follow UsDemoDto's property order and are lowercased by the
            // parameter filter.
            Assert.Equal(["name", "time", "remark"], parameters.Select(p => (string)p["name"]));
            Assert.Equal("名称", (string)parameters[0]["description"]);
            Assert.Equal("示例数据", (string)post["requestBody"]["description"]);
            var time = doc["components"]["schemas"]["UsDemoDto"]["properties"]["time"].AsObject();
            Assert.Equal("string", (string)time["type"]);
            // DateTimeSchemaFilter removed the format from the component's time schema.
            Assert.False(time.ContainsKey("format"));
        }

        [Fact]
        public async Task ExportForAI_InlinesRefs_AndKeepsJsonMediaTypesOnly()
        {
            using var ai = new UsWebFactory { Settings = { ["SwaggerExportAI"] = "true" } };
            var post = (await UsDoc(ai))["paths"]["/default/demo"]["post"];
            // After inlining, no $ref remains anywhere in the operation.
            Assert.DoesNotContain("$ref", post.ToJsonString());
            // Only text/json is left among the 200 response media types.
            Assert.Equal(["text/json"], post["responses"]["200"]["content"].AsObject().Select(c => c.Key));
            Assert.Equal("string", (string)post["requestBody"]["content"]["application/json"]["schema"]["properties"]["time"]["type"]);
        }

        [Fact]
        public void ExportForAI_InliningLeavesSelfReferencingComponentIntact()
        {
            var node = new OpenApiReference { Id = "Node", Type = ReferenceType.Schema };
            // The Node component refers to itself through its children items.
            var component = new OpenApiSchema { Properties = { ["children"] = new OpenApiSchema { Type = "array", Items = new OpenApiSchema { Reference = node } } } };
            var response = new OpenApiResponse { Content = { ["application/json"] = new OpenApiMediaType { Schema = new OpenApiSchema { Reference = node } } } };
            var doc = new OpenApiDocument
            {
                Components = new OpenApiComponents { Schemas = { ["Node"] = component } },
                Paths = new OpenApiPaths { ["/n"] = new OpenApiPathItem { Operations = { [OperationType.Get] = new OpenApiOperation { Responses = { ["200"] = response } } } } },
            };
            new InlineRefsForAIFilter().Apply(doc, null);
            // The component itself keeps its self-reference.
            Assert.Equal("Node", component.Properties["children"].Items.Reference?.Id);
            // In the response, the schema was inlined and so were its children items, whose
            // reference is now empty.
            Assert.Null(response.Content["application/json"].Schema.Properties["children"].Items.Reference);
        }

        [Fact]
        public void ExportForAI_ProducesNarrowsDocumentedResponse_NotTheAttribute()
        {
            var produces = new ProducesAttribute("application/xml", "application/json");
            var api = new ApiDescription { ActionDescriptor = new ActionDescriptor { EndpointMetadata = [produces] } };
            var operation = new OpenApiOperation { Responses = { ["200"] = new OpenApiResponse { Content = { ["application/xml"] = new(), ["application/json"] = new() } } } };
            // Only the ApiDescription is given to the context; the other arguments are null.
            new RemoveNonJsonContentTypesFilter().Apply(operation, new OperationFilterContext(api, null, null, null));
            // The Produces attribute's own list must stay unchanged; only the documented response
            // is narrowed.
            Assert.Equal(["application/xml", "application/json"], produces.ContentTypes);
            Assert.Equal(["text/json"], operation.Responses["200"].Content.Keys);
        }
    }
}
