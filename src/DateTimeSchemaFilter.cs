/*
 * Swagger schema filter that documents DateTime and nullable DateTime values as plain strings.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common
{
    /// <summary>日期类型用字符串（去掉 date-time 格式）</summary>
    public class DateTimeSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(DateTime) || context.Type == typeof(DateTime?))
            {
                schema.Type = "string";
                // Clearing the format drops the date-time hint, so only type string remains.
                schema.Format = null;
            }
        }
    }
}
