/*
 * Exposes the current request's HttpContext statically through the accessor given to Configure;
 * Current is null until then.
 */
using Microsoft.AspNetCore.Http;

namespace Us.Core.FrameWork.Utils
{
    /// <summary>静态Http上下文</summary>
    public static class UsHttpContext
    {
        private static IHttpContextAccessor _accessor;

        /// <summary>当前请求的上下文</summary>
        public static HttpContext Current => _accessor?.HttpContext;

        /// <summary>配置上下文访问器</summary>
        public static void Configure(IHttpContextAccessor accessor) => _accessor = accessor;
    }
}
