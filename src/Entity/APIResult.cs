namespace Us.Core.Entity
{
    /// <summary>接口返回结果</summary>
    public class APIResult
    {
        /// <summary>结果代码</summary>
        public int result { get; set; }

        /// <summary>提示信息</summary>
        public string msg { get; set; }
    }
}
