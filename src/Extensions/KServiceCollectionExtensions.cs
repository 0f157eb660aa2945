/*
 * Registers a module assembly's controllers as an MVC application part and adds a startup filter.
 * When the pipeline is built, that filter wraps the content root file provider so files not found
 * on disk are looked up in the assembly's embedded resources under the given namespace. This lets
 * the module ship its views inside the assembly. Both steps report to the console.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace Us.Core.Common.Extensions
{
    /// <summary>
    /// 服务集合扩展
    /// </summary>
    public static class KServiceCollectionExtensions
    {
        /// <summary>
        /// 加载模块（Submit 添加这一行）
        /// </summary>
        public static IServiceCollection AddKiopModule(
            this IServiceCollection services,
            Assembly moduleAssembly,
            string moduleNamespace)
        {
            // 1. 添加控制器
            services.AddControllersWithViews()
                    .AddApplicationPart(moduleAssembly);

            // 2. 添加视图搜索路径（关键！）
            services.AddSingleton<IStartupFilter>(
                new EmbeddedFileProviderStartupFilter(moduleAssembly, moduleNamespace));

            // 3. 输出日志
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"[AddKiopModule] ✓ 模块已加载");
            Console.WriteLine($"  程序集: {moduleAssembly.GetName().Name}");
            Console.WriteLine($"  命名空间: {moduleNamespace}");
            Console.ResetColor();

            // Returns the same collection so registrations can be chained.
            return services;
        }
    }

    /// <summary>
    /// 嵌入资源文件提供程序启动过滤器
    /// </summary>
    internal class EmbeddedFileProviderStartupFilter : IStartupFilter
    {
        private readonly Assembly _assembly;
        /// <summary>
        /// Base namespace handed to EmbeddedFileProvider to map resource names to file paths.
        /// </summary>
        private readonly string _namespace;

        public EmbeddedFileProviderStartupFilter(Assembly assembly, string @namespace)
        {
            _assembly = assembly;
            _namespace = @namespace;
        }

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            // Each AddKiopModule call registers its own filter, and each one wraps the provider
            // left by the filters before it.
            return app =>
            {
                // Resolved from the root service provider while the pipeline is being built. The
                // existing provider is placed first in the composite, so a file on disk wins over
                // an embedded resource with the same path.
                var env = app.ApplicationServices.GetRequiredService<IWebHostEnvironment>();

                // 创建嵌入资源文件提供程序
                var embeddedProvider = new EmbeddedFileProvider(_assembly, _namespace);

                // 组合到现有的文件提供程序
                env.ContentRootFileProvider = new CompositeFileProvider(
                    env.ContentRootFileProvider,  // 原有的
                    embeddedProvider              // 嵌入资源
                );

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine($"[EmbeddedFileProvider] ✓ 已添加到 ContentRootFileProvider");
                Console.WriteLine($"  程序集: {_assembly.GetName().Name}");
                Console.WriteLine($"  命名空间: {_namespace}");
                Console.ResetColor();

                // Called last so the provider swap happens before later pipeline configuration
                // runs.
                next(app);
            };
        }
    }
}
