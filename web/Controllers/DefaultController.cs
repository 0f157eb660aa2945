/*
 * Serves the login and error pages and a demo endpoint. The endpoint fills UsDemoDto from form or
 * query values and then, for JSON requests, from the body.
 */
using Microsoft.AspNetCore.Mvc;
using Us.Core.Entity;
using Us.Core.FrameWork.WebMVC;

namespace Us.Core.Web.Controllers
{
    /// <summary>默认页面</summary>
    public class DefaultController : Controller
    {
        /// <summary>登录页（首页）</summary>
        public IActionResult Login() => View();

        /// <summary>出错页（非开发环境的异常处理页）</summary>
        public IActionResult Error() => Content("对不起，系统出错了，请稍后再试!");

        /// <summary>示例接口：按查询参数或JSON请求体返回数据</summary>
        [HttpPost("default/demo")]
        [SwaggerExport("us")]
        [SwaggerQueryParameters(typeof(UsDemoDto))]
        [SwaggerRequestBody(typeof(UsDemoDto), "示例数据")]
        public async Task<ActionResult<UsDemoDto>> Demo()
        {
            var dto = new UsDemoDto();
            // The binding result is not checked, so unbound properties keep their defaults.
            await TryUpdateModelAsync(dto);
            if (Request.HasJsonContentType())
            {
                // A JSON body replaces the bound object whole; a literal null body keeps the bound
                // one.
                dto = await Request.ReadFromJsonAsync<UsDemoDto>() ?? dto;
            }
            return dto;
        }
    }

    /// <summary>示例数据</summary>
    public class UsDemoDto
    {
        /// <summary>名称</summary>
        public string Name { get; set; }

        /// <summary>时间</summary>
        public DateTime Time { get; set; }

        /// <summary>备注</summary>
        public string Remark { get; set; }
    }
}
