namespace Us.Core.Entity
{
    /// <summary>Swagger：JSON请求体</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerRequestBodyAttribute(Type bodyType, string description = "") : Attribute
    {
        /// <summary>请求体类型</summary>
        public Type BodyType { get; } = bodyType;

        /// <summary>说明</summary>
        public string Description { get; } = description;
    }
}
