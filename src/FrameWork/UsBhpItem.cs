namespace Us.Core.FrameWork
{
    /// <summary>BHP模块项</summary>
    public class UsBhpItem
    {
        /// <summary>程序集名称（应用目录下的 {AssemblyName}.dll）</summary>
        public string AssemblyName { get; set; }

        /// <summary>嵌入视图的命名空间</summary>
        public string ViewNamespace { get; set; }
    }
}
