/*
 * Rewrites the generated OpenAPI document so that the schemas of operation parameters, request
 * bodies and responses carry their referenced component schemas inline instead of as references.
 * Apply walks every operation and passes each schema to DeepInlineSchema, each time with a new,
 * empty set of reference ids. DeepInlineSchema first recurses through items, properties and
 * allOf/anyOf/oneOf. It then replaces a reference with a copy of the matching component and
 * recurses into that copy. Each child branch works on its own copy of the id set, so only a
 * reference that repeats along one chain is cut off.
 */
using System.Collections.Generic;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Us.Core.Common;

public class InlineRefsForAIFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // The null-conditional chain also covers a null document, so the later swaggerDoc.Paths
        // access is reached only when components with at least one schema exist.
        IDictionary<string, OpenApiSchema> schemas = swaggerDoc?.Components?.Schemas;
        if (schemas == null || schemas.Count == 0)
            return;

        foreach (OpenApiPathItem pathItem in swaggerDoc.Paths.Values)
        {
            if (pathItem.Operations == null)
                continue;

            foreach (OpenApiOperation operation in pathItem.Operations.Values)
            {
                // 参数完整递归内联
                if (operation.Parameters != null)
                {
                    foreach (var param in operation.Parameters)
                    {
                        if (param?.Schema == null)
                            continue;
                        // Every parameter starts with its own empty id set, so a type inlined for
                        // one parameter can still be inlined again for the next.
                        param.Schema = DeepInlineSchema(param.Schema, schemas, NewRefPath());
                    }
                }

                // 请求体完整递归内联（核心：内联items属性）
                if (operation.RequestBody?.Content != null)
                {
                    foreach (var content in operation.RequestBody.Content.Values)
                    {
                        content.Schema = DeepInlineSchema(
                            content.Schema,
                            schemas,
                            NewRefPath()
                        );
                    }
                }

                // 响应体完整递归内联
                if (operation.Responses != null)
                {
                    foreach (OpenApiResponse response in operation.Responses.Values)
                    {
                        if (response?.Content == null)
                            continue;
                        foreach (var content in response.Content.Values)
                        {
                            content.Schema = DeepInlineSchema(
                                content.Schema,
                                schemas,
                                NewRefPath()
                            );
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ordinal comparison makes reference ids match exactly, including case.
    /// </summary>
    private static HashSet<string> NewRefPath()
    {
        return new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// 深度内联所有类型：数组items、普通对象属性、嵌套优先级
    /// </summary>
    private OpenApiSchema DeepInlineSchema(
        OpenApiSchema schema,
        IDictionary<string, OpenApiSchema> schemas,
        HashSet<string> refPath
    )
    {
        if (schema == null)
            return null;

        // 数组items 内联
        if (schema.Items != null)
        {
            // The child gets a copy of the id set, so siblings do not see each other's visits. For
            // example, properties Home and Work that both reference Address are each inlined in
            // full.
            schema.Items = DeepInlineSchema(
                schema.Items,
                schemas,
                new HashSet<string>(refPath, StringComparer.Ordinal)
            );
        }

        // 普通对象属性内联
        if (schema.Properties != null && schema.Properties.Count > 0)
        {
            // A new dictionary is filled instead of assigning into schema.Properties while it is
            // being enumerated.
            var inlineProps = new Dictionary<string, OpenApiSchema>(
                schema.Properties.Count,
                StringComparer.Ordinal
            );
            foreach (var prop in schema.Properties)
            {
                inlineProps[prop.Key] = DeepInlineSchema(
                    prop.Value,
                    schemas,
                    new HashSet<string>(refPath, StringComparer.Ordinal)
                );
            }
            schema.Properties = inlineProps;
        }

        // 其余结构内联
        schema.AllOf = InlineList(schema.AllOf, schemas, refPath);
        // InlineList makes its own per-item copies of refPath, so the three lists do not affect
        // one another.
        schema.AnyOf = InlineList(schema.AnyOf, schemas, refPath);
        schema.OneOf = InlineList(schema.OneOf, schemas, refPath);

        // 无引用直接返回
        string refId = schema.Reference?.Id;
        // A schema without a reference has already had its children processed and is returned as
        // it is.
        if (string.IsNullOrEmpty(refId))
            return schema;

        // 循环引用保护
        if (refPath.Contains(refId))
        {
            // Example: Node has a property Children whose items reference Node. Inlining Node puts
            // "Node" into the set, the items inherit a copy of it, and the second Node becomes
            // this placeholder object.
            return new OpenApiSchema
            {
                Type = "object",
                Description = $"[循环引用：{refId}，此处省略]",
            };
        }

        // The id is recorded before the lookup, so the recursive call at the end treats any
        // further occurrence of it inside the target as a cycle.
        refPath.Add(refId);

        if (!schemas.TryGetValue(refId, out OpenApiSchema target) || target == null)
        {
            // An id with no matching component leaves the schema with its reference intact.
            return schema;
        }

        // The changes to Reference and Description below are made on a copy, not on the component
        // entry in the dictionary.
        OpenApiSchema result = CloneSchema(target);
        result.Reference = null;

        if (!string.IsNullOrEmpty(schema.Description))
        {
            // A description on the referencing schema, for example one taken from a property's
            // comment, overrides the component's own.
            result.Description = schema.Description;
        }

        // Recursing into the copy inlines the component's nested references, with refId now on the
        // path.
        return DeepInlineSchema(result, schemas, refPath);
    }

    private IList<OpenApiSchema> InlineList(
        IList<OpenApiSchema> list,
        IDictionary<string, OpenApiSchema> schemas,
        HashSet<string> refPath
    )
    {
        // Null or empty lists are returned unchanged, and any other list is replaced by a new one.
        if (list == null || list.Count == 0)
            return list;

        var result = new List<OpenApiSchema>(list.Count);
        foreach (OpenApiSchema item in list)
        {
            result.Add(
                DeepInlineSchema(item, schemas, new HashSet<string>(refPath, StringComparer.Ordinal)
                )
            );
        }
        return result;
    }

    /// <summary>
    /// Makes a deep copy of the nested schemas (Items, Not, AdditionalProperties, Properties and
    /// allOf/anyOf/oneOf), which keep their references, so inlining the copy never rewrites the
    /// component. Default, Example and the Enum, Required and Extensions elements are shared.
    /// </summary>
    private static OpenApiSchema CloneSchema(OpenApiSchema source)
    {
        var target = new OpenApiSchema
        {
            Type = source.Type,
            Format = source.Format,
            Title = source.Title,
            Description = source.Description,
            Pattern = source.Pattern,
            Maximum = source.Maximum,
            Minimum = source.Minimum,
            ExclusiveMaximum = source.ExclusiveMaximum,
            ExclusiveMinimum = source.ExclusiveMinimum,
            MaxLength = source.MaxLength,
            MinLength = source.MinLength,
            MaxItems = source.MaxItems,
            MinItems = source.MinItems,
            UniqueItems = source.UniqueItems,
            Default = source.Default,
            Example = source.Example,
            Nullable = source.Nullable,
            ReadOnly = source.ReadOnly,
            WriteOnly = source.WriteOnly,
            Deprecated = source.Deprecated,
            AdditionalPropertiesAllowed = source.AdditionalPropertiesAllowed,
            AdditionalProperties = source.AdditionalProperties == null ? null : CloneSchema(source.AdditionalProperties),
            Items = source.Items == null ? null : CloneSchema(source.Items),
            Not = source.Not == null ? null : CloneSchema(source.Not),
            AllOf = source.AllOf?.Select(CloneSchema).ToList(),
            AnyOf = source.AnyOf?.Select(CloneSchema).ToList(),
            OneOf = source.OneOf?.Select(CloneSchema).ToList(),
            Reference = source.Reference,
        };

        if (source.Enum != null)
            target.Enum = new List<IOpenApiAny>(source.Enum);
        if (source.Required != null)
            target.Required = new HashSet<string>(source.Required, StringComparer.Ordinal);
        if (source.Properties != null)
            target.Properties = source.Properties.ToDictionary(
                p => p.Key,
                p => CloneSchema(p.Value),
                StringComparer.Ordinal
            );
        if (source.Extensions != null)
            target.Extensions = new Dictionary<string, Microsoft.OpenApi.Interfaces.IOpenApiExtension>(
                source.Extensions
            );
        return target;
    }
}
