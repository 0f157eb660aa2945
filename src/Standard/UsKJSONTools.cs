/*
 * Serializes objects with System.Text.Json, building fresh options on each call from four
 * switches. A converter that writes DateTime values in the given format string is always added.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Us.Standard.UsTools.Core
{
    /// <summary>JSON工具（System.Text.Json）</summary>
    public static class UsKJSONTools
    {
        /// <summary>序列化对象</summary>
        /// <param name="obj">对象</param>
        /// <param name="isLowerCase">属性名小写</param>
        /// <param name="isIgnoreNull">忽略null值</param>
        /// <param name="isUnescaped">中文等非ASCII字符不转义</param>
        /// <param name="dateFormat">日期格式</param>
        public static string SerializeObjectV3(object obj, bool isLowerCase, bool isIgnoreNull, bool isUnescaped, string dateFormat)
        {
            var options = new JsonSerializerOptions();
            if (isLowerCase) options.PropertyNamingPolicy = new LowerCaseNamingPolicy();
            if (isIgnoreNull) options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            // Allowing all Unicode ranges leaves Chinese and other non-ASCII text unescaped
            // instead of written as escape sequences.
            if (isUnescaped) options.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
            // The converter is added whatever the flags are; a null or empty format gives
            // DateTime.ToString's general pattern.
            options.Converters.Add(new UsDateTimeConverter(dateFormat));
            return JsonSerializer.Serialize(obj, options);
        }

        /// <summary>按指定格式读写日期</summary>
        private class UsDateTimeConverter(string dateFormat) : JsonConverter<DateTime>
        {
            /// <summary>
            /// Reading ignores dateFormat and relies on DateTime.Parse with the current culture.
            /// </summary>
            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => DateTime.Parse(reader.GetString()!);

            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
                => writer.WriteStringValue(value.ToString(dateFormat));
        }
    }
}
