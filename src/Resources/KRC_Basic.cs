namespace Us.Core.Resources
{
    /// <summary>基础文字资源</summary>
    public static class KRC_Basic
    {
        /// <summary>404页面文字，{0}为页面地址</summary>
        public const string CBLL_PageNotFind = "对不起，您访问的页面:{0}不存在!";
    }
}
