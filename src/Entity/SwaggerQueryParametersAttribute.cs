namespace Us.Core.Entity
{
    /// <summary>Swagger：按DTO属性生成查询参数</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerQueryParametersAttribute(params Type[] dtoTypes) : Attribute
    {
        /// <summary>DTO类型</summary>
        public Type[] DtoTypes { get; } = dtoTypes;
    }
}
