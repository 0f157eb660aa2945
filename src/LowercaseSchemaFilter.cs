/*
 * Swagger schema filter that lowercases property names and the matching required names, so both
 * stay consistent.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common
{
    /// <summary>属性名小写化</summary>
    public class LowercaseSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (schema.Properties == null || schema.Properties.Count == 0) return;
            // Two keys that differ only in case would collide here and make ToDictionary throw.
            schema.Properties = schema.Properties.ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value);
            schema.Required = new HashSet<string>(schema.Required.Select(r => r.ToLowerInvariant()));
        }
    }
}
