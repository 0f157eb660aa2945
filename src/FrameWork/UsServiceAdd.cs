/*
 * Loads the BHP module assemblies listed in usconfig/bhp.json under the startup directory from the
 * application's base directory. Each assembly is registered either as an MVC application part or,
 * when views are wanted, through AddKiopModule.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Us.Core.Common.Extensions;
using Us.Standard.UsTools;

namespace Us.Core.FrameWork.UsTools
{
    /// <summary>BHP模块加载</summary>
    public static class UsServiceAdd
    {
        /// <summary>读取 usconfig/bhp.json 中的模块列表，文件不存在时为空</summary>
        public static List<UsBhpItem> Us_BHP_GetConfig()
        {
            var file = UsKMapPath.UsPath("/usconfig/bhp.json");
            if (!File.Exists(file)) return new List<UsBhpItem>();
            // Property names match case-insensitively, so AssemblyName and assemblyname both bind.
            // A JSON null literal yields an empty list.
            return JsonSerializer.Deserialize<List<UsBhpItem>>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<UsBhpItem>();
        }

        /// <summary>从应用目录加载模块程序集，isViews 时连同编译视图和嵌入文件一起加入</summary>
        public static void Us_BHP_Load_In(ApplicationPartManager apm, IServiceCollection services, List<UsBhpItem> bhpItems, bool isViews)
        {
            foreach (var item in bhpItems)
            {
                var file = Path.Combine(AppContext.BaseDirectory, item.AssemblyName + ".dll");
                // A missing DLL is logged and skipped, so one absent module does not stop the rest
                // from loading.
                if (!File.Exists(file))
                {
                    UsKLogTools.E($"BHP模块不存在：{file}");
                    continue;
                }
                var assembly = Assembly.LoadFrom(file);
                // Only one of the two registrations happens for each assembly.
                if (isViews)
                    services.AddKiopModule(assembly, item.ViewNamespace);
                else
                    apm.ApplicationParts.Add(new AssemblyPart(assembly));
            }
        }
    }
}
