namespace Us.Core.FrameWork.WebMVC
{
    /// <summary>Swagger分组（usconfig/swagger-groups.json 的 Groups）</summary>
    public class SwaggerGroupItem
    {
        /// <summary>分组名</summary>
        public string Name { get; set; }

        /// <summary>标题</summary>
        public string Title { get; set; }

        /// <summary>版本</summary>
        public string Version { get; set; }

        /// <summary>说明</summary>
        public string Description { get; set; }
    }

    /// <summary>导出到指定Swagger分组</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SwaggerExportAttribute(string groupName) : Attribute
    {
        /// <summary>分组名</summary>
        public string GroupName { get; } = groupName;
    }
}
