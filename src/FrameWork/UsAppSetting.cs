/*
 * Holds the configuration in a static property so framework code can read the web section without
 * injection. The constructor must run before any read; until then the reader returns a default
 * KIOP_K_Web_Config.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Us.Core.FrameWork.UsOBasic
{
    /// <summary>应用配置</summary>
    public class UsAppSetting
    {
        /// <summary>网站配置（KIOP_K_Web_Config 节）</summary>
        public KIOP_K_Web_Config KIOP_K_Web_Config { get; set; }
    }

    /// <summary>网站配置</summary>
    public class KIOP_K_Web_Config
    {
        /// <summary>禁止访问的地址规则，一行一条</summary>
        public string no_access_url { get; set; } = "";
    }

    /// <summary>保存配置供框架静态读取</summary>
    public class UsAppSettingTools
    {
        /// <summary>当前配置</summary>
        public static IConfiguration Configuration { get; private set; }

        /// <summary>初始化</summary>
        public UsAppSettingTools(IServiceCollection services, IConfiguration configuration)
        {
            // Each new instance overwrites the static value, so the last one constructed wins.
            Configuration = configuration;
        }
    }

    /// <summary>基础配置读取</summary>
    public static class KBasicConfigTools
    {
        /// <summary>网站配置，每次读取当前值（配置文件修改后即生效）</summary>
        public static KIOP_K_Web_Config KIOP_K_Web_Config_Config()
            => UsAppSettingTools.Configuration?.Get<UsAppSetting>()?.KIOP_K_Web_Config ?? new KIOP_K_Web_Config();
    }
}
