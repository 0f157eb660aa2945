/*
 * Splits web app startup into two calls. ConfigureServices registers options, MVC with optional
 * BHP module loading, Razor runtime compilation, Unicode-friendly encoders, caching, HTTP clients,
 * file-based data protection keys and a cookie session. ConfigureMiddleware runs after the app is
 * built, because it resolves the IHttpContextAccessor that ConfigureServices registered. It then
 * builds the pipeline of error handling, static files, forwarded headers, routing, authorization
 * and session, followed by the route table and a 404 page. Both methods create their disk folders
 * when missing.
 */
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Us.Core.Common.Extensions;
using Us.Core.FrameWork.Utils;
using Us.Core.FrameWork.UsOBasic;
using Us.Core.FrameWork.UsTools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Us.Standard.UsTools;

namespace Us.Core.Common.Extensions;

    public static class WebAppInitV2
    {
        /// <summary>
        /// 添加服务 - 显式传入 configuration，避免服务解析时序问题
        /// </summary>
        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // 添加 Options
            services.AddOptions();
            // Binds the whole configuration root, not a section, to UsAppSetting.
            services.Configure<UsAppSetting>(configuration);

            // 初始化 AppSetting 工具
            new UsAppSettingTools(services, configuration);

            // 获取 BHP 模块配置
            var bhpItems = UsServiceAdd.Us_BHP_GetConfig();

            // 构建 MVC
            var mvcBuilder = services.AddControllersWithViews(options => { });

            // With no BHP items, no part-manager callback is registered at all.
            if (bhpItems != null && bhpItems.Count > 0)
            {
                // 配置应用程序部件 - 传入 services，不在配置回调中解析服务
                mvcBuilder.ConfigureApplicationPartManager(manager =>
                {
                    // Runs later, when MVC sets up its part manager, and works on the services
                    // collection captured here.
                    UsServiceAdd.Us_BHP_Load_In(manager, services, bhpItems, true);
                });
            }

            // 运行时编译
            mvcBuilder.AddRazorRuntimeCompilation();

            // 添加 Razor Pages
            services.AddRazorPages();

            // 添加控制器及 JSON 配置
            services.AddControllers().AddJsonOptions((cfg) =>
            {
                cfg.JsonSerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
            });

            // Injected HtmlEncoder instances follow the same all-ranges rule, so Razor output
            // keeps non-ASCII characters unescaped.
            services.AddSingleton(HtmlEncoder.Create(UnicodeRanges.All));

            // 添加内存缓存
            services.AddMemoryCache();

            // 添加 HTTP 客户端
            services.AddHttpClient();

            // 配置 DataProtection key存储目录
            var url = "/dataprotection";
            var apiKeyStoragePath = UsKMapPath.UsPath(url);
            // The folder must exist before keys are persisted to it.
            if (!System.IO.Directory.Exists(apiKeyStoragePath))
            {
                System.IO.Directory.CreateDirectory(apiKeyStoragePath);
            }

            // Keys persist on disk under a fixed application name, so protected session cookies
            // stay readable across restarts and by any app sharing this folder and name.
            services.AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(apiKeyStoragePath))
                .SetApplicationName("kiopweb");

            // 配置会话
            services.AddSession(options =>
            {
                //设置超时时间
                options.IdleTimeout = TimeSpan.FromDays(180);
                //禁止客户端脚本获取cookie
                options.Cookie.HttpOnly = true;
                //设置cookie为必须项
                options.Cookie.IsEssential = true;
                //设置cookie名称
                options.Cookie.Name = "kiop";
            });

            // 初始化 HTTP 上下文访问器
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        }

        /// <summary>
        /// 配置中间件管道 - 只保留必要的中间件
        /// </summary>
        public static void ConfigureMiddleware(WebApplication app, IWebHostEnvironment env)
        {
            // 开发环境配置
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/default/error");
                // HSTS is only sent outside development.
                app.UseHsts();
            }

            // 配置 HTTP 上下文
            UsHttpContext.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());

            // 静态文件（必须）
            app.UseStaticFiles();
            // Both static file middlewares come before forwarded headers, routing, authorization
            // and session, so a matching file is returned without passing through those.
            ConfigureUploadStaticFiles(app);

            // 转发头配置
            app.UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
            });

            // 路由（必须）
            app.UseRouting();

            // 授权（必须）
            app.UseAuthorization();

            // 会话（必须，因为有登录逻辑）
            app.UseSession();

            // 路由配置
            app.MapControllerRoute(
                name: "areas",
                pattern: "{area:exists}/{controller=UsMain}/{action=Index}/{id?}"
            );

            // Example: "/Default/Login/5" reaches DefaultController.Login with id 5, and "/" falls
            // back to the same action.
            app.MapControllerRoute(
                name: "default",
                pattern: "{controller=Default}/{action=Login}/{id?}"
            );
            // Lets a single-segment path such as "/Logout" reach an action of DefaultController.
            app.MapControllerRoute(
                name: "default-action-only",
                pattern: "{action}",
                defaults: new { controller = "Default" }
            );
            app.MapControllerRoute(
                name: "root",
                pattern: "",
                defaults: new { controller = "Default", action = "Login" }
            );
            // 状态码 404 处理
            app.UseStatusCodePages(async context =>
            {
                // Only 404 responses get a body here, and other status codes pass through
                // unchanged.
                var response = context.HttpContext.Response;
                var request = context.HttpContext.Request;

                if (response.StatusCode == StatusCodes.Status404NotFound)
                {
                    // Only the path is echoed, without the query string, and it is HTML-encoded
                    // before being written into the page.
                    var url = request.Path.ToString();
                    response.ContentType = "text/html; charset=utf-8";
                    await response.WriteAsync($"对不起，您访问的页面:{HtmlEncoder.Default.Encode(url)}不存在!");
                }
            });
        }

        /// <summary>
        /// 配置上传静态文件
        /// </summary>
        static void ConfigureUploadStaticFiles(WebApplication app)
        {
            // 1. 定义上传目录的绝对物理路径，例如：E:\Project\yourWebApp\wwwroot\upload
            // 注意：ContentRoot 是项目根目录，WebRootPath 通常是 wwwroot 目录
            var url = "/upload";
            // Example: a request for "/upload/a.jpg" is served from a.jpg inside this folder.
            var uploadDirPath = UsKMapPath.UsPath(url);

            // 2. 确保该目录存在，如果不存在则创建
            if (!System.IO.Directory.Exists(uploadDirPath))
            {
                // Created up front because PhysicalFileProvider throws if its root directory does
                // not exist.
                System.IO.Directory.CreateDirectory(uploadDirPath);
            }

            // 3. 配置静态文件选项
            app.UseStaticFiles(new StaticFileOptions
            {
                // 使用 PhysicalFileProvider 指向物理上传目录
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(uploadDirPath),

                // 4. 设置请求路径前缀
                // 假设你希望访问 http://localhost:5000/upload/123.jpg 时去 upload 文件夹找文件
                // 这里设置为 "/upload" (注意开头有斜杠)
                RequestPath = url,
            });
        }
    }
