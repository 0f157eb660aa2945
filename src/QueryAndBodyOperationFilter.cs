/*
 * Adds query parameters and request bodies that are declared by attributes on action methods, and
 * takes parameter descriptions from XML documentation. The first instance loads every .xml file in
 * the application's base directory into a static map of XPath navigators that all instances share.
 * For each DTO type listed in a SwaggerQueryParametersAttribute, Apply adds one query parameter
 * per public instance property whose name is not yet present. For each
 * SwaggerRequestBodyAttribute, it sets a JSON request body generated from the attribute's type. A
 * description is searched under the DTO type's member id, then under each base class, and falls
 * back to the property name.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using Us.Core.Entity;

namespace Us.Core.Common
{
    /// <summary>
    /// Swagger 操作过滤器：解析请求体、查询参数，并读取 XML 注释
    /// 支持加载程序目录下所有 XML 文档，支持重写属性、上级类、继承属性
    /// </summary>
    public class QueryAndBodyOperationFilter : IOperationFilter
    {
        /// <summary>
        /// 存储所有 XML 文档的 XPath 导航器
        /// Key: XML文件名
        /// Value: 对应XML的导航器
        /// </summary>
        private static readonly Dictionary<string, XPathNavigator> XmlNavigators = [];
        /// <summary>
        /// Serializes the one-time load so that instances constructed at the same time do not both
        /// fill the dictionary.
        /// </summary>
        private static readonly object LockObj = new();

        /// <summary>
        /// 构造函数：加载所有 XML 文档
        /// </summary>
        public QueryAndBodyOperationFilter()
        {
            lock (LockObj)
            {
                // If no file was loaded, the count stays zero and every new instance scans the
                // directory again.
                if (XmlNavigators.Count == 0)
                {
                    LoadAllXmlDocuments();
                }
            }
        }

        /// <summary>
        /// 扫描并加载程序目录下所有 XML 文档
        /// </summary>
        private static void LoadAllXmlDocuments()
        {
            // 获取当前应用程序根目录（绝对路径）
            string basePath = AppContext.BaseDirectory;

            // 搜索根目录下所有 .xml 文件（仅顶层，不递归子文件夹）
            IEnumerable<string> xmlFiles = Directory.EnumerateFiles(
                basePath,
                "*.xml",
                SearchOption.TopDirectoryOnly // ✅ 仅加载根目录下的 XML
            );

            // Any well-formed top-level XML file is loaded, keyed by file name. A file that fails
            // to parse is only logged to the debug output and then skipped.
            foreach (string xmlFile in xmlFiles)
            {
                try
                {
                    // 校验：文件必须存在
                    if (File.Exists(xmlFile))
                    {
                        var xmlDoc = new XPathDocument(xmlFile);
                        string fileName = Path.GetFileName(xmlFile);
                        XmlNavigators[fileName] = xmlDoc.CreateNavigator();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        "Failed to load XML: " + xmlFile + ", Error: " + ex.Message
                    );
                }
            }
        }

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Parameters can be null, and both the de-duplication and Add below need a list.
            operation.Parameters ??= [];

            var queryAttrs = context.MethodInfo.GetCustomAttributes<SwaggerQueryParametersAttribute>();
            foreach (SwaggerQueryParametersAttribute attr in queryAttrs)
            {
                foreach (Type dtoType in attr.DtoTypes)
                {
                    AddQueryParametersFromDto(operation, context, dtoType);
                }
            }

            var bodyAttrs = context.MethodInfo.GetCustomAttributes<SwaggerRequestBodyAttribute>();
            foreach (SwaggerRequestBodyAttribute item in bodyAttrs)
            {
                // Each attribute replaces the request body, so when there are several, the last
                // one enumerated is the one that stays. The schema comes from Swashbuckle's
                // generator, which registers types in the schema repository.
                operation.RequestBody = new OpenApiRequestBody
                {
                    Description = item.Description,
                    Required = true,
                    Content = new Dictionary<string, OpenApiMediaType>
                    {
                        ["application/json"] = new OpenApiMediaType
                        {
                            Schema = context.SchemaGenerator.GenerateSchema(
                                item.BodyType,
                                context.SchemaRepository
                            ),
                        },
                    },
                };
            }
        }

        /// <summary>
        /// 将 DTO 的属性解析为 URL 查询参数
        /// </summary>
        private void AddQueryParametersFromDto(
            OpenApiOperation operation,
            OperationFilterContext context,
            Type dtoType
        )
        {
            // A null entry in DtoTypes is skipped.
            if (dtoType == null)
                return;

            // 1. 获取 DTO 的所有属性（包括继承自基类的属性）
            PropertyInfo[] properties = dtoType.GetProperties(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase
            );

            // 最终去重
            var existingParams = new HashSet<string>(
                operation.Parameters.Select(p => p.Name)
            );

            foreach (PropertyInfo prop in properties)
            {
                // The set is rebuilt from operation.Parameters on each call, so a name added by an
                // earlier DTO type is skipped too. The comparison is case-sensitive: an existing
                // "id" does not block a property named "Id".
                if (existingParams.Contains(prop.Name))
                {
                    continue;
                }

                string description = GetPropertyDescription(dtoType, prop);
                bool isRequired = prop.GetCustomAttribute<RequiredAttribute>() != null;
                // Only a type name is set, with no format, so int and long both become "integer".
                string typeStr = GetOpenApiType(prop.PropertyType);

                operation.Parameters.Add(
                    new OpenApiParameter
                    {
                        Name = prop.Name,
                        In = ParameterLocation.Query,
                        Required = isRequired,
                        Description = description,
                        Schema = new OpenApiSchema { Type = typeStr },
                    }
                );

                // Keeps the set up to date for the rest of this loop.
                existingParams.Add(prop.Name);
            }
        }

        /// <summary>
        /// 获取属性的 XML 注释描述
        /// 支持：重写属性、上级类属性、继承属性
        /// </summary>
        private string GetPropertyDescription(Type type, PropertyInfo property)
        {
            // With no documentation loaded, the property name serves as the description.
            if (XmlNavigators.Count == 0)
                return property.Name;

            // 1. 优先查找当前类（重写属性）
            string desc = SearchPropertyInXml(type, property.Name);
            if (!string.IsNullOrWhiteSpace(desc))
                return desc;

            // 2. 向上查找所有父类（上级类属性）
            Type baseType = type.BaseType;
            // This covers properties declared on a base class. Example: Derived inherits Id from
            // BaseDto, so "P:Ns.Derived.Id" finds nothing and "P:Ns.BaseDto.Id" matches.
            while (baseType != null && baseType != typeof(object))
            {
                desc = SearchPropertyInXml(baseType, property.Name);
                if (!string.IsNullOrWhiteSpace(desc))
                    return desc;

                baseType = baseType.BaseType;
            }

            // 3. 都找不到返回属性名
            return property.Name;
        }

        /// <summary>
        /// 在所有已加载的 XML 文档中搜索属性注释
        /// </summary>
        private string SearchPropertyInXml(Type type, string propertyName)
        {
            // 构造 XML 属性节点名称
            string xmlMemberName = $"P:{(type.IsGenericType ? type.GetGenericTypeDefinition() : type).FullName.Replace('+', '.')}.{propertyName}";

            // 遍历所有 XML 文档搜索
            foreach (XPathNavigator navigator in XmlNavigators.Values)
            {
                try
                {
                    // The first loaded document, in dictionary order, that has a non-blank summary
                    // for this id wins.
                    XPathNavigator memberNode = navigator.SelectSingleNode(
                        $"//member[@name='{xmlMemberName}']/summary"
                    );

                    if (memberNode != null)
                    {
                        // InnerXml keeps nested tags such as see elements as raw markup. The Regex
                        // below then collapses whitespace, so "\n  User name\n " becomes "User
                        // name".
                        string desc = memberNode.InnerXml.Trim();
                        // 清理所有换行、回车、多余空格
                        desc = Regex.Replace(desc, @"\s+", " ").Trim();

                        if (!string.IsNullOrWhiteSpace(desc))
                        {
                            return desc;
                        }
                    }
                }
                catch
                {
                    // 忽略 XML 解析异常
                }
            }

            // Null tells the caller to try the next base type.
            return null;
        }

        /// <summary>
        /// 类型映射：C# 类型 → OpenAPI 类型
        /// </summary>
        private string GetOpenApiType(Type type)
        {
            // A nullable type maps like its underlying type, so int? gives "integer".
            Type targetType = Nullable.GetUnderlyingType(type) ?? type;

            if (targetType == typeof(int) || targetType == typeof(long))
                return "integer";
            if (targetType == typeof(bool))
                return "boolean";
            if (targetType == typeof(decimal) || targetType == typeof(double) || targetType == typeof(float))
                return "number";
            // Every type not listed, including short, enums, Guid and collections, also ends up as
            // "string".
            if (targetType == typeof(DateTime))
                return "string";

            return "string";
        }
    }
}
