/*
 * Reduces each operation's response and request-body media types to a single "text/json" entry.
 * For a response, it keeps the schema under application/json or text/json if one is present, and
 * otherwise puts the first listed media type under text/json. A request body with neither JSON key
 * is left unchanged.
 */
using System.Linq;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common
{
    /// <summary>
    /// 过滤器：所有 Controller，只保留 JSON 类型（统一为 text/json），删除所有其他类型
    /// 无需反射，无需自定义特性，控制器保持原样！
    /// </summary>
    public class JsonOnlyOperationFilter : IOperationFilter
    {

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // ======================
            // 处理【响应返回类型】
            // ======================
            foreach (OpenApiResponse response in operation.Responses.Values)
            {
                if (response.Content?.Any() == true)
                {
                    // FirstOrDefault on a dictionary yields a default pair with a null Value when
                    // nothing matches, which is why Value is tested below.
                    var jsonContent = response.Content.FirstOrDefault(c =>
                        c.Key == "application/json" || c.Key == "text/json");

                    if (jsonContent.Value != null)
                    {
                        // Clear comes first because Add throws if the key already exists, which is
                        // the case when the match was text/json itself.
                        response.Content.Clear();
                        response.Content.Add("text/json", jsonContent.Value);
                    }
                    else
                    {
                        // Example: a response that offers only text/plain ends up as text/json
                        // carrying the text/plain schema.
                        var first = response.Content.First();
                        response.Content.Clear();
                        response.Content.Add("text/json", first.Value);
                    }
                }
            }

            // ======================
            // 处理【请求体类型】
            // ======================
            if (operation.RequestBody?.Content?.Any() == true)
            {
                var jsonRequest = operation.RequestBody.Content.FirstOrDefault(c =>
                    c.Key == "application/json" || c.Key == "text/json");

                if (jsonRequest.Value != null)
                {
                    operation.RequestBody.Content.Clear();
                    operation.RequestBody.Content.Add("text/json", jsonRequest.Value);
                }
            }
        }
    }
}
