/*
 * Makes Razor look for culture-specific views before the usual ones. PopulateValues stores the
 * current UI culture and its language part in the context values, which Razor also uses to key its
 * view-location cache. When localization is enabled and the culture is not the default,
 * ExpandViewLocations puts a /Views/localized/{culture}/ variant in front of each location and
 * keeps the original right after it as a fallback.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Mvc.Razor;
using Us.Core.FrameWork.Utils;

namespace Us.Core.Common.Infrastructure
{
    /// <summary>
    /// 记录一个从文件名简易识别语言并自动使用资源的功能
    /// 必须配合：AddRazorOptions(options => { options.ViewLocationExpanders.Add(new KCultureViewLocationExpander()); })
    ///           AddLanguages();
    /// </summary>
    public class KCultureViewLocationExpander : IViewLocationExpander
    {
        public void PopulateValues(ViewLocationExpanderContext context)
        {
            // Example: "en-US". The invariant culture has an empty name.
            string culture = CultureInfo.CurrentUICulture.Name;
            context.Values["culture"] = culture;

            if (culture.Contains("-"))
            {
                // A culture without a hyphen, such as "fr", sets no language value.
                context.Values["language"] = culture.Split('-')[0];
            }
        }

        /// <summary>
        /// 视图搜寻方式扩充    
        /// </summary>
        public IEnumerable<string> ExpandViewLocations(
            ViewLocationExpanderContext context,
            IEnumerable<string> viewLocations
        )
        {
            if (!KLocalizationSet.isEnable_Language)
            {
                return viewLocations;
            }
           
            // 获取当前文化
            if (!context.Values.TryGetValue("culture", out var culture))
                culture = "zh-CN";

            // As with the culture lookup just above, a missing value falls back to a fixed
            // default.
            if (!context.Values.TryGetValue("language", out var language))
                language = "zh";

            //用户当前文化
            culture = culture?.ToLower();

            //在默认文化下，直接使用原始路径
            if (culture== KLocalizationSet.DefaultCulture.ToLower())
            {
                // Both sides are lower-cased, so "zh-CN" and "zh-cn" count as equal.
                return viewLocations;
            }

            // 非默认文化下：生成本地化路径
            var newLocations = new List<string>();

            // Example with culture "en-US": "/Views/{1}/{0}.cshtml" yields
            // "/Views/localized/en-us/{1}/{0}.cshtml" followed by the original. The culture
            // appears lower-cased in the path.
            foreach (string location in viewLocations)
            {
                // 跳过已经是本地化路径
                if (location.Contains("/localized/"))
                {
                    // Locations that are already localized are passed through without a fallback
                    // copy.
                    newLocations.Add(location);
                    continue;
                }

                // Area 模式
                if (location.Contains("/Areas/"))
                {
                    // Only a location that starts with /Areas/ is rewritten. One that contains
                    // /Areas/ further in comes back unchanged and so appears twice until Distinct
                    // removes the duplicate.
                    string localizedPath = ConvertAreaPathToLocalized(location, culture);
                    newLocations.Add(localizedPath);
                }
                else if (location.StartsWith("/Views/"))
                {
                    // 非 Area 模式
                    newLocations.Add(location.Replace("/Views/", "/Views/localized/" + culture + "/"));
                }

                // 始终添加原始路径（fallback）
                newLocations.Add(location);
            }

            // 去重并返回
            return newLocations.Distinct();
        }

        /// <summary>
        /// 将 Area 路径转换为 localized 路径
        /// </summary>
        /// <example>
        /// /Areas/Admin/Views/CMS/Index.cshtml
        /// -> /Views/localized/{culture}/Areas/Admin/Views/CMS/Index.cshtml
        /// </example>
        private string ConvertAreaPathToLocalized(string areaPath, string culture)
        {
            // 只转换 /Areas/ 开头的路径 
            if (areaPath.StartsWith("/Areas/"))
            {
                // 从 /Areas/Admin/Views/CMS/Index.cshtml
                // 去掉开头的 /，得到 Areas/Admin/Views/CMS/Index.cshtml 
                var pathPart = areaPath.TrimStart('/');
                // 构建 localized 路径
                return "/Views/localized/" + culture + "/" + pathPart;
            }

            // Any other path is returned unchanged.
            return areaPath;
        }
    }
}
