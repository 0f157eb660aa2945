/*
 * Narrows media types to text/json in one of two ways. If the action carries [Produces]
 * attributes and one of them holds a type with "json" in it, each response's content keeps only
 * its first key containing "json", stored under text/json; the attributes are left untouched.
 * Without [Produces], the request body's content is narrowed the same way as well. Dictionaries
 * with no such key are left as they are.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common;

/// <summary>
/// 清理所有非 JSON 类型（作用于SwaggerUI 返回的Curl 命令显示和测试结果）      
/// </summary>
public class RemoveNonJsonContentTypesFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // 过滤 [Produces] 特性
        var producesAttributes = context
            .ApiDescription.ActionDescriptor.EndpointMetadata.OfType<ProducesAttribute>()
            .ToList();

        if (producesAttributes.Any())
        {
            // Example: ContentTypes {"application/xml", "application/json"} yields a non-empty
            // list, while {"application/xml"} alone yields an empty one and that attribute is kept
            // as it is.
            string[] jsonTypes = ["application/json", "text/json", "application/*+json"];
            foreach (ProducesAttribute attr in producesAttributes)
            {
                // 移除所有非 JSON 类型
                // 只保留 text/json（Swagger 发请求时使用的类型）
                List<string> neededJsonTypes = attr
                    .ContentTypes.Where(ct => jsonTypes.Any(jt => ct.Contains("json", StringComparison.OrdinalIgnoreCase)))
                    .Select(ct => "text/json")
                    .Distinct()
                    .ToList();

                if (neededJsonTypes.Any())
                {
                    // 只改文档中的响应类型，端点元数据里的特性对象保持不变
                    foreach (OpenApiResponse response in operation.Responses.Values)
                    {
                        CleanContentTypes(response.Content);
                    }
                }
            }
        }

        // 如果没有 [Produces] 特性，使用默认规则，确保响应类型为 text/json
        if (!producesAttributes.Any())
        {
            foreach (OpenApiResponse response in operation.Responses.Values)
            {
                CleanContentTypes(response.Content);
            }

            CleanContentTypes(operation.RequestBody?.Content);
        }
    }

    /// <summary>
    /// The match is case-insensitive, so "application/problem+json" counts. When several keys
    /// match, the first in enumeration order is kept.
    /// </summary>
    private void CleanContentTypes(IDictionary<string, OpenApiMediaType> content)
    {
        if (content == null || !content.Any())
            return;

        var jsonFormat = content.FirstOrDefault(kv =>
            kv.Key.Contains("json", StringComparison.OrdinalIgnoreCase)
        );

        // A default pair has a null Key, which marks that no JSON entry was found.
        if (!string.IsNullOrEmpty(jsonFormat.Key))
        {
            var jsonValue = jsonFormat.Value;
            content.Clear();
            // 只保留 text/json，不保留标准的 application/json
            content.Add("text/json", jsonValue);
        }
    }
}
