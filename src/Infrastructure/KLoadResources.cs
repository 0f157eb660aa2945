/*
 * Declares a static method that takes the web host environment and a list of items. Calling it
 * performs no work.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;
using Us.Core.FrameWork;

namespace Us.Core.Common.Infrastructure
{
    /// <summary>
    /// 控件记录的文件加载处理
    /// </summary>
    public class KLoadResources
    {
        public static void ConfigureEmbeddedResources(
            IWebHostEnvironment env,
            List<UsBhpItem> bhpItems
        )
        {
        }
    }
}
