namespace Us.Core.FrameWork.Utils
{
    /// <summary>多语言当前设置（由 AddKiopLocalization 设置）</summary>
    public static class KLocalizationSet
    {
        /// <summary>是否启用多语言视图</summary>
        public static bool isEnable_Language { get; set; }

        /// <summary>默认文化</summary>
        public static string DefaultCulture { get; set; } = "zh-CN";
    }

    /// <summary>多语言配置（Localization 节）</summary>
    public class Us_LocalizationOptions
    {
        /// <summary>支持的文化</summary>
        public List<string> SupportedCultures { get; set; } = new();

        /// <summary>默认文化</summary>
        public string DefaultCulture { get; set; } = "zh-CN";

        /// <summary>是否启用多语言视图</summary>
        public bool isEnable_Language { get; set; }
    }
}
