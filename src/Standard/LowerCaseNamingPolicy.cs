using System.Text.Json;

namespace Us.Standard.UsTools.Core
{
    /// <summary>属性名全部小写</summary>
    public class LowerCaseNamingPolicy : JsonNamingPolicy
    {
        /// <summary>转换为小写</summary>
        public override string ConvertName(string name) => name.ToLowerInvariant();
    }
}
