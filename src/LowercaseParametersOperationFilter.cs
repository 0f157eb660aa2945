/*
 * Swagger operation filter that rewrites every parameter name of an operation in invariant
 * lowercase.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common
{
    /// <summary>参数名小写化</summary>
    public class LowercaseParametersOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // A null parameter list is treated as empty.
            foreach (var parameter in operation.Parameters ?? [])
            {
                parameter.Name = parameter.Name.ToLowerInvariant();
            }
        }
    }
}
