namespace Us.Core.FrameWork.UsTools
{
    /// <summary>站点路径映射</summary>
    public static class UsKMapPath
    {
        /// <summary>站点路径（如 /upload）对应的物理目录，位于启动目录（内容根目录）下</summary>
        public static string UsPath(string virtualPath)
            => Path.Combine(Directory.GetCurrentDirectory(), virtualPath.TrimStart('/', '\\'));
    }
}
