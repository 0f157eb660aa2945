/*
 * Extension methods that set up an ASP.NET Core host: service registrations for JSON and HTML
 * encoding, localization, session, data-protection keys, plugin parts, Swagger and Razor runtime
 * compilation, plus middleware and conventional routes for the request pipeline. Service methods
 * act on IServiceCollection before the app is built, and the rest act on the built application,
 * where each call's position sets its place in the pipeline. Several pairs depend on each other:
 * AddKiopLocalization fills the options that UseKiopLocalization reads, AddKSession registers the
 * accessor that KHttpContextMiddleware resolves, and the service overload of AddSwaggerDoc loads
 * the group file that the application overload reads back.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.AspNetCore.Localization;
using System.Collections.Generic;
using Us.Core.Entity;
using Microsoft.OpenApi.Models;
using System.Xml.XPath;
using Microsoft.AspNetCore.DataProtection;
using System.Linq;
using System.IO;
using Us.Standard.UsTools;
using Us.Core.Resources;
using Us.Core.FrameWork;
using Us.Core.Common.Infrastructure;
using Us.Core.FrameWork.UsTools;
using Us.Core.FrameWork.Utils;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.AspNetCore.Http.Features;
using Us.Standard.UsTools.Core;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Us.Standard.UsTools.Basic;
using System.Globalization;
using Us.Core.FrameWork.WebMVC;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.AspNetCore.Routing;

namespace Us.Core.Common.Extensions
{
    /// <summary>通用扩展方法</summary> 
    public static class KMainExtensions
    {
        #region MVC

        /// <summary>HTML不转义中文</summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddKEncoder(this IServiceCollection services)
        {
            // Only the MVC controller JSON options are touched here; UpdateJsonConfig later
            // overrides this encoder through PostConfigure, whatever order the two are called in.
            services.AddControllers().AddJsonOptions(cfg => //使后台不转义Html
            {
                cfg.JsonSerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
            });
            // Razor resolves HtmlEncoder from the container, so this singleton stops views from
            // turning Chinese text into numeric character references.
            services.AddSingleton(HtmlEncoder.Create(UnicodeRanges.All));
            services.AddMemoryCache();
            services.AddHttpClient();
            return services;
        }

        #endregion

        #region 国际化多语言服务

        /// <summary>多语言支持</summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddKiopLocalization(this IServiceCollection services, IConfiguration configuration, string DefaultCulture = "")
        {
            // A missing "Localization" section gives a default-constructed options object rather
            // than null.
            var KLocalOptions = configuration.GetSection("Localization").Get<Us_LocalizationOptions>() ?? new Us_LocalizationOptions();
            // Each configured name becomes a CultureInfo, so an unknown culture name throws
            // CultureNotFoundException during registration.
            var supportedCultures = KLocalOptions.SupportedCultures.Select(c => new CultureInfo(c)).ToArray();
            // A non-empty argument wins over the configured default; for example, passing "en-US"
            // ignores the config value.
            if (string.IsNullOrEmpty(DefaultCulture))
            {
                DefaultCulture = KLocalOptions.DefaultCulture;
            }
            // These static settings are written once at registration and are global state shared
            // by every request.
            KLocalizationSet.isEnable_Language = KLocalOptions.isEnable_Language;
            KLocalizationSet.DefaultCulture = DefaultCulture;
            services.Configure<RequestLocalizationOptions>(options =>
            {
                options.DefaultRequestCulture = new RequestCulture(DefaultCulture);
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
                // Providers are tried in list order and the first one that yields a supported
                // culture wins; for example, ?lang=en-US beats both the culture cookie and the
                // browser's Accept-Language header.
                options.RequestCultureProviders = new List<IRequestCultureProvider>
                 {
                         new QueryStringRequestCultureProvider
                         {
                             QueryStringKey = "lang"     // 兼容旧的 ?lang=
                         },
                         new CookieRequestCultureProvider(), // .AspNetCore.Culture
                        new AcceptLanguageHeaderRequestCultureProvider() // 浏览器头
                 };
            });
            services.Configure<RazorViewEngineOptions>(options =>
            {
                // Adds culture-aware view lookup so Razor can pick views per request culture.
                options.ViewLocationExpanders.Add(new KCultureViewLocationExpander());
            });
            return services;
        }

        #endregion

        #region 全局Session服务

        /// <summary>Session配置</summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddKSession(this IServiceCollection services)
        {
            //把Session设置为全局
            services.AddSession(options =>
            {
                // The session survives up to 180 days without a request before its server-side
                // data is dropped.
                options.IdleTimeout = TimeSpan.FromDays(180);
                options.Cookie.HttpOnly = true;
                // IsEssential lets the session cookie be written even when a cookie-consent policy
                // has not been accepted.
                options.Cookie.IsEssential = true;
                options.Cookie.Name = "kiop";
            });
            // The singleton accessor is the instance KHttpContextMiddleware hands to
            // UsHttpContext.
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            return services;
        }

        #endregion

        #region BHP服务

        /// <summary>BHP服务</summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddKBhpLoad(this IServiceCollection services)
        {
            // The plugin configuration is read once, before the MVC builder exists, so the same
            // item list is passed into the part-manager callback.
            var bhpItems = UsServiceAdd.Us_BHP_GetConfig(); //BHP处理
            var mvcBuilder = services.AddControllersWithViews(opt => {
            });
            // ConfigureApplicationPartManager runs its callback immediately on the builder's part
            // manager, which is why the service collection can still be passed in and extended
            // here.
            mvcBuilder.ConfigureApplicationPartManager(apm =>
            {
                //BHP集成
                UsServiceAdd.Us_BHP_Load_In(apm, services, bhpItems, true);       //加入到引用中
            });
            // Runtime compilation is enabled here in every environment, unlike
            // AddKRuntimeCompilation, which only adds extra view folders in Development.
            mvcBuilder.AddRazorRuntimeCompilation(); //运行模式重新加载视图文件
            return services;
        }

        #endregion

        #region 通用 rBase 配置

        /// <summary>开发环境中间件</summary>
        /// <param name="app"></param>
        /// <param name="env"></param>
        /// <returns></returns>
        public static IApplicationBuilder KDevMiddleware(this IApplicationBuilder app, IWebHostEnvironment env)
        {
            //框架通用
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside Development, unhandled exceptions re-execute the request against
                // /default/error, so that route must exist and must not throw itself.
                app.UseExceptionHandler("/default/error");
                // HSTS headers are only sent outside Development, so local HTTP testing is not
                // pinned to HTTPS by the browser.
                app.UseHsts();
            }
            return app;
        }

        /// <summary>Http上下文中间件</summary>
        /// <param name="app"></param>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IApplicationBuilder KHttpContextMiddleware(this IApplicationBuilder app, IServiceProvider services)
        {
            // 增加http上下文
            UsHttpContext.Configure(services.GetRequiredService<IHttpContextAccessor>());
            // GetRequiredService throws InvalidOperationException if IHttpContextAccessor was
            // never registered, for example when AddKSession was not called.
            return app;
        }

        /// <summary>多语言支持</summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static IApplicationBuilder UseKiopLocalization(this IApplicationBuilder app)
        {
            // Reading Value fixes the options configured in AddKiopLocalization at the moment the
            // pipeline is built.
            var options = app.ApplicationServices.GetRequiredService<IOptions<RequestLocalizationOptions>>().Value;
            app.UseRequestLocalization(options);  // 必须要在UseRouting之前
            return app;
        }

        /// <summary>调试中间件</summary>
        /// <param name="app"></param>
        /// <param name="env"></param>
        /// <returns></returns>
        public static IApplicationBuilder KDebugMiddleware(this IApplicationBuilder app, IWebHostEnvironment env)
        {
            //框架通用
            if (env.IsDevelopment())
            {
                // This middleware is added only in Development and always passes the request on to
                // the next component.
                app.Use(async (context, next) =>
                {
                    string? culture = CultureInfo.CurrentUICulture.Name;
                    string? cookie = context.Request.Cookies[CookieRequestCultureProvider.DefaultCookieName];
                    await next();
                });
            }
            return app;
        }

        /// <summary>404中间件</summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static IApplicationBuilder KNotFoundMiddleware(this IApplicationBuilder app)
        {
            //找不到文件处理
            app.UseStatusCodePages(async context =>
            {
                // UseStatusCodePages invokes this handler for error status codes whose response
                // has no body yet; every code other than 404 is left untouched.
                var response = context.HttpContext.Response;
                var request = context.HttpContext.Request;
                if (response.StatusCode == StatusCodes.Status404NotFound)
                {
                    // The request path is HTML-encoded before it is placed into the page, so a
                    // path such as /<b> is shown as text instead of markup.
                    string url = HtmlEncoder.Default.Encode(request.Path.ToString());
                    response.ContentType = "text/html; charset=utf-8";
                    // The resource string is used as a composite format with the encoded path as
                    // its only argument.
                    await response.WriteAsync(string.Format(KRC_Basic.CBLL_PageNotFind, url));
                }
            });

            return app;
        }

        /// <summary>禁止访问中间件</summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static IApplicationBuilder KNoAccessMiddleware(this IApplicationBuilder app)
        {
            app.Use(async (context, next) =>
            {
                // A null path is checked as an empty string.
                if (KNoAccessRuleTools.UsIsBlocked(context.Request.Path.Value ?? ""))
                {
                    //记日志，方便排查
                    var sIP = context.Connection.RemoteIpAddress == null ? "" : context.Connection.RemoteIpAddress.ToString();
                    // The method, path and remote IP are logged so blocked calls can be traced;
                    // the IP is empty when the connection has no remote address.
                    UsKLogTools.D($"禁止访问拦截：{context.Request.Method} {context.Request.Path} IP={sIP}");
                    //接口请求 → 返回 JSON
                    var apiResult = new APIResult { result = -1, msg = "当前接口不可访问" };
                    // The blocked response is a JSON body with result -1, serialized through the
                    // shared JSON helper with the date format given.
                    var sJson = UsKJSONTools.SerializeObjectV3(apiResult, true, true, true, "yyyy-MM-dd HH:mm:ss");
                    // A blocked request gets status 200, so callers have to read result -1 in the
                    // body to see the refusal.
                    context.Response.StatusCode = StatusCodes.Status200OK;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsync(sJson);
                    // Returning without calling next ends the pipeline here, so no later
                    // middleware or controller runs for a blocked path.
                    return;
                }
                await next();
            });
            return app;
        }

        #endregion

        #region 路由

        /// <summary>定制保险路由</summary>
        /// <param name="app"></param> 
        public static WebApplication KMapSpecialRoutes(this WebApplication app)
        {
            // 加入定制路由
            app.MapControllerRoute(
                   name: "rucim"
                      , pattern: "wapi/rucim/{id?}"
                      , defaults: new { area = "uuid", controller = "rucim", action = "Login" });
            // Each fixed URL is sent to a named area, controller and action; for example,
            // /apiv2/iop/drivemactouserid/7 reaches action KIOP_API_MacToUserID_HDJT of KOther in
            // area api with id 7.
            app.MapControllerRoute(
                 name: "drivemactouserid", pattern: "apiv2/iop/drivemactouserid/{id?}",
                 defaults: new { area = "api", controller = "KOther", action = "KIOP_API_MacToUserID_HDJT" });
            //add 课程码
            app.MapControllerRoute(
                name: "extevleccindex", pattern: "extevl/extcourse/eccindex/{id?}",
                defaults: new { area = "extevl", controller = "extcourse", action = "index" });
            // Conventional routes take precedence in the order they are mapped, so these fixed
            // URLs win over the generic patterns only when mapped before them.
            return app;
        }

        /// <summary>通用路由</summary>
        /// <param name="app"></param> 
        public static WebApplication KMapBasicRoutes(this WebApplication app)
        {
            // {area:exists} matches only area names that some controller declares; for example,
            // /admin/users goes to UsMain-style defaults only for missing segments, giving
            // controller users and action Index in area admin.
            app.MapControllerRoute(
               name: "areas",
               pattern: "{area:exists}/{controller=UsMain}/{action=Index}/{id?}");

            // With no segments, / resolves to the Default controller's Login action.
            app.MapControllerRoute(
               name: "default",
               pattern: "{controller=Default}/{action=Login}/{id?}");

            // Both segments are required here, so /Save/3 can reach the Default controller's Save
            // action with id 3, while a single segment such as /Save is left to the earlier
            // patterns.
            app.MapControllerRoute(
               name: "default-action",
               pattern: "{action}/{id}",
               defaults: new { Controller = "Default", Action = "Login", Id = "" });

            return app;
        }

        /// <summary>通用KVCS路由</summary>
        /// <param name="app"></param>
        public static WebApplication KMapBasicKVCSRoutes(this WebApplication app)
        {
            // The empty pattern sends the site root / to the Index controller's Default action.
            app.MapControllerRoute(
                         name: "roothome",
                             pattern: "",
                             defaults: new { Controller = "Index", Action = "Default" });

            // /default is caught explicitly and sent to the same Index.Default action as the site
            // root.
            app.MapControllerRoute(
                             name: "loginshort",
                             pattern: "default",
                             defaults: new { Controller = "Index", Action = "Default" });

            app.MapControllerRoute(
                name: "areas",
                pattern: "{area:exists}/{controller=UsMain}/{action=Index}/{id?}");

            // Unlike KMapBasicRoutes, the fallback controller here is Index, so /about resolves to
            // Index.about when that action exists.
            app.MapControllerRoute(
                   name: "index",
                   pattern: "{controller=Index}/{action=Index}/{id?}");

            // This two-segment pattern maps /Save/3 to the Index controller's Save action with id
            // 3; both segments must be present.
            app.MapControllerRoute(
               name: "default",
               pattern: "{action}/{id}",
               defaults: new { Controller = "Index", Action = "Login", Id = "" });

            return app;
        }

        #endregion

        #region 目录安全管理

        /// <summary>上传目录支持</summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static WebApplication AddKDir_Upload(this WebApplication app)
        {
            // Serves files from the mapped /upload folder at the /upload URL prefix, at the point
            // in the pipeline where this method is called.
            KFoldView(app, "/upload");
            return app;
        }

        /// <summary>Cookie目录支持</summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddKDir_Protection(this IServiceCollection services)
        {
            string kfoldName = "/dataprotection";
            // The relative folder is turned into a physical path by UsKMapPath, and that folder is
            // created when missing.
            var protectionPath = UsKMapPath.UsPath(kfoldName);
            if (!Directory.Exists(protectionPath))
            {
                Directory.CreateDirectory(protectionPath);
            }
            // Keeping keys on disk lets auth and session cookies still decrypt after a restart;
            // the application name isolates payloads, so only apps with the same name and key
            // folder can read each other's cookies.
            services
                  .AddDataProtection()
                  .PersistKeysToFileSystem(new DirectoryInfo(protectionPath))
                  .SetApplicationName("kiopweb");
            return services;
        }

        /// <summary>通用KMP模块</summary>
        /// <param name="app"></param>
        public static WebApplication AddKDir_KMP(this WebApplication app)
        {
            // Serves the /kmp folder the same way AddKDir_Upload serves /upload.
            KFoldView(app, "/kmp");
            return app;
        }

        /// <summary>公共安全目录</summary>
        /// <param name="app"></param>
        /// <param name="FoldName"></param>
        public static void KFoldView(this WebApplication app, string FoldName = "/kvp")
        {
            // The folder must exist first because PhysicalFileProvider throws
            // DirectoryNotFoundException for a missing root.
            var foldPath = UsKMapPath.UsPath(FoldName);
            if (!Directory.Exists(foldPath))
            {
                Directory.CreateDirectory(foldPath);
            }

            // RequestPath strips the prefix before lookup, so a request for /kvp/a/b.js is served
            // from the file a/b.js under the mapped folder.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(foldPath),
                RequestPath = FoldName   // 对应 /kvp/...
            });
        }

        /// <summary>通用KVP模块</summary>
        /// <param name="app"></param>
        public static WebApplication AddKDir_KVP(this WebApplication app)
        {
            // Uses the default /kvp folder, then points UsKMapPathV2 at the project source folder
            // when one can be found.
            KFoldView(app);
            var workspaceRoot = FindProjectSourceRoot(AppContext.BaseDirectory);
            // When no project file is found within reach, such as in a published build, the base
            // path is left as it was.
            if (!string.IsNullOrEmpty(workspaceRoot))
            {
                UsKMapPathV2.SetBasePath(workspaceRoot);
            }
 
            return app;
        }

        /// <summary>向上找含 csproj 项目文件的目录</summary>
        public static string FindProjectSourceRoot(string startDir)
        {
            // Checks the start folder and at most four parents, five levels in all; for example,
            // from bin/Debug/net8.0 it tries net8.0, Debug, bin and then the project folder.
            var dir = new DirectoryInfo(startDir);

            for (var i = 0; i < 5 && dir != null; i++)
            {
                if (dir.GetFiles("*.csproj").Length != 0) //有项目文件的话，就认为是项目根目录
                    return dir.FullName.TrimEnd('\\', '/') + Path.DirectorySeparatorChar; // 统一末尾

                dir = dir.Parent;
            }

            // Null means no .csproj was found within five levels or the file system root was
            // reached first.
            return null;
        }

        #endregion

        #region Swagger

        /// <summary>swagger接口文档信息</summary>
        /// <param name="services"></param>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static IServiceCollection AddSwaggerDoc(this IServiceCollection services, WebApplicationBuilder builder, string Title = "Us.Core.Web", bool isExportAI = false)
        {
            // 统一 URL 规划：全部小写 + 查询参数小写
            services.AddRouting(o =>
            {
                o.LowercaseUrls = true;
                o.LowercaseQueryStrings = true;
            });

            // 从配置中加载分组
            builder.Configuration.AddJsonFile("usconfig/swagger-groups.json", optional: false, reloadOnChange: true);
            // optional: false on the ConfigurationManager loads the file at once, so a missing
            // usconfig/swagger-groups.json throws FileNotFoundException here; a missing Groups
            // section gives an empty list.
            var groups = builder.Configuration.GetSection("Groups").Get<List<SwaggerGroupItem>>() ?? new List<SwaggerGroupItem>();
            // Group names are compared without regard to case, matching the comparison used when
            // documents are filtered.
            var groupNameSet = groups.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            services.AddSwaggerGen(c =>
            {
                #region 支持通义千问、kimi等AI对文件的解析

                // These filters change the generated schema only when isExportAI is true;
                // otherwise the default Swashbuckle output is kept.
                if (isExportAI)
                {
                    c.DocumentFilter<InlineRefsForAIFilter>();      //解决此问题：属性$ref失效，应统统获取 展开内嵌对象内容
                    c.OperationFilter<RemoveNonJsonContentTypesFilter>();       //支持通义千问AI解析swagger，ai瞎解析的，这里
                    c.MapType<object>(() => new OpenApiSchema { Type = "object" }); //支持通义千问AI解析swagger，ai瞎解析的，这里

                    //添加JSON Only过滤器
                    c.OperationFilter<JsonOnlyOperationFilter>();
                }

                #endregion 通义AI解析

                //加载所有xml文件
                foreach (var xmlPath in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    // Every XML file in the output folder is fed in, with controller summaries
                    // included through the second argument.
                    c.IncludeXmlComments(xmlPath, true);
                }

                // 启用SwaggerExport注解
                c.EnableAnnotations();

                //将[FromForm]的参数也识别为请求Body,否则这些参数的类型不是Body Content-Type:multipart/form-data而Swashbuckle不识别
                c.OperationFilter<QueryAndBodyOperationFilter>();

                // 日期类型用字符串
                c.SchemaFilter<DateTimeSchemaFilter>();

                // 属性名小写化
                c.SchemaFilter<LowercaseSchemaFilter>();

                // 参数小写化
                c.OperationFilter<LowercaseParametersOperationFilter>();

                //接入分组
                foreach (var g in groups)
                {
                    // One Swagger document is created per configured group, named by the group's
                    // Name; two groups with the same name would register the same document twice.
                    c.SwaggerDoc(g.Name, new OpenApiInfo
                    {
                        Title = g.Title,
                        Version = g.Version,
                        Description = g.Description
                    });
                }

                // An action is shown only in the document whose name equals its
                // SwaggerExportAttribute group, ignoring case; for example, GroupName "Admin"
                // appears in document "admin". Actions without the attribute or with an unlisted
                // group are left out of every document.
                c.DocInclusionPredicate((docName, apiDesc) =>
                {
                    var export = apiDesc.ActionDescriptor.EndpointMetadata
                        .OfType<SwaggerExportAttribute>()
                        .FirstOrDefault();

                    if (export == null) return false;
                    if (!groupNameSet.Contains(export.GroupName)) return false;

                    return string.Equals(export.GroupName, docName, StringComparison.OrdinalIgnoreCase);
                });
            });
            return services;
        }

        /// <summary>swagger接口文档信息</summary>
        /// <param name="app"></param>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static WebApplication AddSwaggerDoc(this WebApplication app, WebApplicationBuilder builder, string url = "/swagger/v1/swagger.json", string title = "Us.Core.Web v1")
        {
            // 从配置中加载分组
            var groups = builder.Configuration.GetSection("Groups").Get<List<SwaggerGroupItem>>() ?? new List<SwaggerGroupItem>();
            // Reads the Groups section loaded by the service overload of AddSwaggerDoc; this
            // overload does not add the JSON file itself.
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                foreach (var g in groups)
                {
                    // Group names are URL-escaped to match UseSwagger's
                    // swagger/{documentName}/swagger.json route; for example, "v1 api" becomes
                    // /swagger/v1%20api/swagger.json.
                    c.SwaggerEndpoint($"/swagger/{Uri.EscapeDataString(g.Name)}/swagger.json", g.Title);
                }
            });
            return app;
        }

        #endregion

        #region 返回Json输出配置

        /// <summary>Json输出时配置</summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection UpdateJsonConfig(this IServiceCollection services)
        {
            // PostConfigure runs after every Configure call, so these settings replace any made
            // earlier for the MVC JsonOptions, including AddKEncoder's encoder.
            services.PostConfigure<JsonOptions>(options =>
            {
                options.JsonSerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
                // Properties holding null are left out of responses entirely instead of being
                // written as null.
                options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
                options.JsonSerializerOptions.PropertyNamingPolicy = new LowerCaseNamingPolicy(); // 全局小写 
                options.JsonSerializerOptions.PropertyNameCaseInsensitive = true; // 配置项大小写不敏感（反序列化时有效）
            });
            return services;
        }

        #endregion

        #region 运行时重新解析

        /// <summary>运行时重新解析csHtml视图</summary>
        public static IServiceCollection AddKRuntimeCompilation(this IServiceCollection services, IWebHostEnvironment env, string solutionRoot = null)
        {
            // Outside Development the collection is returned unchanged, so no source folders are
            // watched in production.
            if (!env.IsDevelopment())
            {
                return services;
            }
            // The callback runs lazily when the options are first resolved, so folder scanning and
            // its errors happen then, not during this call.
            services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
            {
                try
                {
                    // Without an explicit root, the parent of the content root is scanned; for a
                    // content root src/Web, every folder directly under src is checked.
                    var solutionRootTemp = solutionRoot ?? Path.GetFullPath(Path.Combine(env.ContentRootPath, ".."));
                    if (!Directory.Exists(solutionRootTemp))
                    {
                        return;
                    }

                    foreach (var subDir in Directory.EnumerateDirectories(solutionRootTemp))
                    {
                        //有Areas目录的就是视图文件夹，一般都在 web目录下
                        if (!Directory.Exists(Path.Combine(subDir, "Areas")))
                        {
                            // Only sibling folders that contain an Areas folder are treated as
                            // view sources.
                            continue;
                        }

                        // 宿主工程、包含静态页面的工程，不能加入进去，只加入 cs/csHtml/资源 工程
                        if (Directory.Exists(Path.Combine(subDir, "wwwroot")) || File.Exists(Path.Combine(subDir, "Program.cs")))
                        {
                            // Folders with wwwroot or Program.cs are skipped, so a host project is
                            // never added as an extra view source next to itself.
                            continue;
                        }

                        //加入到支持csHtml中
                        options.FileProviders.Add(new PhysicalFileProvider(subDir));
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, leaving whatever providers were already
                    // added, so a bad folder cannot stop the app from starting.
                    UsKLogTools.E($"注册视图源码目录失败：{ex.Message}");
                }
            });
            return services;
        }


        #endregion
    }
}
