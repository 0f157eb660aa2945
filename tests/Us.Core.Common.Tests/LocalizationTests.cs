/*
 * Checks how the host picks a culture from the lang query, the culture cookie or Accept-Language,
 * and which login view it then renders.
 */
namespace Us.Core.Common.Tests
{
    public class LocalizationTests(UsWebFactory factory) : IClassFixture<UsWebFactory>
    {
        private readonly HttpClient _client = factory.CreateClient();

        /// <summary>
        /// Sends a GET with at most one extra header and returns the body whatever the status code
        /// is.
        /// </summary>
        private async Task<string> UsGet(string url, string header = null, string value = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (header != null) request.Headers.Add(header, value);
            return await (await _client.SendAsync(request)).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task Culture_FromQueryCookieAndHeader_UnsupportedFallsBackToDefault()
        {
            Assert.Contains("lang=\"en-US\"", await UsGet("/?lang=en-US"));
            Assert.Contains("lang=\"en-US\"", await UsGet("/", "Cookie", ".AspNetCore.Culture=c=en-US|uic=en-US"));
            Assert.Contains("lang=\"en-US\"", await UsGet("/", "Accept-Language", "en-US"));
            // An unsupported culture falls back to the default, zh-CN.
            Assert.Contains("lang=\"zh-CN\"", await UsGet("/?lang=fr-FR"));
        }

        [Fact]
        public async Task CultureViews_LocalizedFirst_DefaultForDefaultCultureOrSwitchOff()
        {
            Assert.Contains("<h1>Login</h1>", await UsGet("/?lang=en-US"));
            Assert.Contains("<h1>登录</h1>", await UsGet("/?lang=zh-CN"));

            // With the language switch off, the culture is still set, but the default view is
            // used.
            using var off = new UsWebFactory { Settings = { ["Localization:isEnable_Language"] = "false" } };
            var page = await off.CreateClient().GetStringAsync("/?lang=en-US");
            Assert.Contains("lang=\"en-US\"", page);
            Assert.Contains("<h1>登录</h1>", page);
        }
    }
}
