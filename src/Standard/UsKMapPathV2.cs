namespace Us.Standard.UsTools.Basic
{
    /// <summary>路径映射（源码根目录）</summary>
    public static class UsKMapPathV2
    {
        /// <summary>基础路径</summary>
        public static string BasePath { get; private set; }

        /// <summary>设置基础路径</summary>
        public static void SetBasePath(string path) => BasePath = path;
    }
}
