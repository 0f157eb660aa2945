/*
 * Test host factory that starts the web Program with a chosen environment, the shared no-access
 * Rules and extra settings. It can also add this assembly as a Kiop module with its embedded
 * views. The controllers the tests call are defined here as well.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Us.Core.Common.Extensions;
using Us.Core.FrameWork.Utils;
using Us.Core.FrameWork.WebMVC;

// 框架保存静态状态（配置、多语言、规则缓存），测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Us.Core.Common.Tests
{
    /// <summary>以宿主 Program 启动；所有宿主用同一组禁止访问规则，可选环境、配置和本测试模块</summary>
    public class UsWebFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Body the tests expect for a refused path; it has the shape of APIResult with result -1.
        /// </summary>
        public const string Refused = "{\"result\":-1,\"msg\":\"当前接口不可访问\"}";
        /// <summary>
        /// Tests expect /x, /x/a/b, /a.secret, /y and /y/ to be refused, while /default/login and /
        /// still pass.
        /// </summary>
        public const string Rules = "/x/*\n*.secret\n/y/\n/default/*\n/\n/*";
        /// <summary>
        /// Set these fields in an object initializer before the first client or Services use,
        /// because ConfigureWebHost runs when the host is built.
        /// </summary>
        public string Environment = "Development";
        public bool WithModule = true;
        public Dictionary<string, string> Settings = new();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseEnvironment(Environment);
            builder.UseSetting("KIOP_K_Web_Config:no_access_url", Rules);
            // Settings are applied after Rules, so a test could override the rules key.
            foreach (var setting in Settings) builder.UseSetting(setting.Key, setting.Value);
            if (WithModule)
                builder.ConfigureServices(services => services.AddKiopModule(typeof(UsWebFactory).Assembly, "Us.Core.Common.Tests"));
        }
    }

    /// <summary>测试模块：会话、上下文、异常</summary>
    public class UsTestController : Controller
    {
        public string Set(string v) { HttpContext.Session.SetString("v", v); return v; }
        public string Get() => HttpContext.Session.GetString("v");
        /// <summary>
        /// Compares the static context with the action's own to show that the accessor was
        /// configured.
        /// </summary>
        public string Context() => (UsHttpContext.Current == HttpContext).ToString();
        public string Throw() => throw new InvalidOperationException("test");
        [HttpGet("ustest/hidden")] public string Hidden() => "";
        [HttpGet("ustest/other"), SwaggerExport("other")] public string Other() => "";
    }

    /// <summary>模块控制器：回显所到的 区域/控制器/方法</summary>
    public abstract class UsEchoController : Controller
    {
        /// <summary>
        /// The area is empty for controllers without [Area], which gives echoes such as
        /// /Index/Default.
        /// </summary>
        protected string Echo() => $"{ControllerContext.ActionDescriptor.RouteValues["area"]}/{ControllerContext.ActionDescriptor.ControllerName}/{ControllerContext.ActionDescriptor.ActionName}";
    }

    [Area("uuid")] public class RucimController : UsEchoController { public string Login() => Echo(); }
    [Area("uuid")] public class UsMainController : UsEchoController { public string Index() => Echo(); }
    [Area("api")] public class KOtherController : UsEchoController { public string KIOP_API_MacToUserID_HDJT() => Echo(); }
    [Area("extevl")] public class ExtCourseController : UsEchoController { public string Index() => Echo(); }

    public class IndexController : UsEchoController
    {
        public string Default() => Echo();
        public string Index() => Echo();
        public string Login() => Echo();
    }
}
