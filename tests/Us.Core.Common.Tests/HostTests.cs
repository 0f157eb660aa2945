/*
 * Integration tests that drive the host Program through UsWebFactory's in-memory client. They
 * check the login view, the 404 text, the session cookie, the served folders, the no-access rules,
 * the error pages, JSON output, static context access and special routes. Tests that change the
 * environment or configuration build their own factory and dispose it.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Us.Core.FrameWork.UsTools;
using Us.Standard.UsTools.Basic;

namespace Us.Core.Common.Tests
{
    public class HostTests(UsWebFactory factory) : IClassFixture<UsWebFactory>
    {
        private readonly HttpClient _client = factory.CreateClient();

        [Fact]
        public async Task Root_OpensLoginView()
        {
            Assert.Contains("<h1>登录</h1>", await _client.GetStringAsync("/"));
        }

        [Fact]
        public async Task UnknownPath_Answers404TextWithEncodedPath()
        {
            var response = await _client.GetAsync("/no&such");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // The requested path is HTML-encoded into the 404 template, so & arrives as &amp;.
            Assert.Equal("对不起，您访问的页面:/no&amp;such不存在!", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Session_KeepsValueOverKiopCookie_AndKeysGoToDataProtection()
        {
            var set = await _client.GetAsync("/ustest/set?v=abc");
            // Exactly one Set-Cookie header is expected: the session cookie named kiop, marked
            // httponly.
            var cookie = set.Headers.GetValues("Set-Cookie").Single();
            Assert.StartsWith("kiop=", cookie);
            Assert.Contains("httponly", cookie);
            // The client sends the cookie back, so the value stored by set is returned by get.
            Assert.Equal("abc", await _client.GetStringAsync("/ustest/get"));
            Assert.NotEmpty(Directory.GetFiles(UsKMapPath.UsPath("/dataprotection"), "key-*.xml"));
        }

        [Fact]
        public async Task Folders_AreServed_AndKvpRecordsSourceRoot()
        {
            foreach (var fold in new[] { "upload", "kmp", "kvp" })
            {
                File.WriteAllText(Path.Combine(UsKMapPath.UsPath("/" + fold), "t.txt"), fold);
                Assert.Equal(fold, await _client.GetStringAsync($"/{fold}/t.txt"));
            }
            // BasePath must point at the test project's source folder, where its csproj lives.
            Assert.True(File.Exists(Path.Combine(UsKMapPathV2.BasePath, "Us.Core.Common.Tests.csproj")));
        }

        [Fact]
        public async Task NoAccessRules_RefusePatterns_PassWhiteListAndUnlisted_IgnoreSiteWide()
        {
            foreach (var path in new[] { "/x", "/x/a/b", "/a.secret", "/y", "/y/" })
                Assert.Equal(UsWebFactory.Refused, await _client.GetStringAsync(path));
            Assert.Contains("<h1>登录</h1>", await _client.GetStringAsync("/default/login"));
            Assert.Contains("<h1>登录</h1>", await _client.GetStringAsync("/"));
            // /xa matches no rule, so it reaches routing and gets a normal 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/xa")).StatusCode);
        }

        [Fact]
        public async Task NoAccessRules_EditedRuleAppliesAfterCache()
        {
            // A private host keeps the configuration edit away from the shared fixture.
            using var web = new UsWebFactory();
            var client = web.CreateClient();
            var configuration = web.Services.GetRequiredService<IConfiguration>();
            await client.GetAsync("/");
            configuration["KIOP_K_Web_Config:no_access_url"] = "/xa";
            try
            {
                // The delay outlasts the rule cache, so the edited rule /xa is read on this
                // request.
                await Task.Delay(TimeSpan.FromSeconds(5.5));
                Assert.Equal(UsWebFactory.Refused, await client.GetStringAsync("/xa"));
            }
            finally
            {
                // The configuration is also held statically, so the rules are restored and the
                // cache is allowed to lapse before later tests run.
                configuration["KIOP_K_Web_Config:no_access_url"] = UsWebFactory.Rules;
                await Task.Delay(TimeSpan.FromSeconds(5.5));
            }
        }

        [Fact]
        public async Task Development_ExceptionShowsDeveloperPage()
        {
            var response = await _client.GetAsync("/ustest/throw");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("InvalidOperationException", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task MvcJson_IsUnescapedLowerCaseWithoutNulls()
        {
            var response = await _client.PostAsJsonAsync("/default/demo", new { Name = "张三", Time = new DateTime(2026, 1, 2) });
            // Expects lowercase names, raw Chinese text and no remark field, because the null
            // Remark is omitted.
            Assert.Equal("{\"name\":\"张三\",\"time\":\"2026-01-02T00:00:00\"}", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task HttpContext_IsReachableStatically()
        {
            Assert.Equal("True", await _client.GetStringAsync("/ustest/context"));
        }

        [Fact]
        public async Task SpecialRoutes_ReachNamedControllers()
        {
            Assert.Equal("uuid/Rucim/Login", await _client.GetStringAsync("/wapi/rucim/1"));
            Assert.Equal("api/KOther/KIOP_API_MacToUserID_HDJT", await _client.GetStringAsync("/apiv2/iop/drivemactouserid"));
            Assert.Equal("extevl/ExtCourse/Index", await _client.GetStringAsync("/extevl/extcourse/eccindex/2"));
        }

        [Fact]
        public void KiopModule_AddsEmbeddedFilesToContentRoot()
        {
            var env = factory.Services.GetRequiredService<IWebHostEnvironment>();
            // AddKiopModule must expose the module's embedded files through the content root file
            // provider.
            Assert.True(env.ContentRootFileProvider.GetFileInfo("module/hello.txt").Exists);
        }
    }

    public class ErrorTests
    {
        [Fact]
        public async Task Production_ExceptionReachesErrorPage()
        {
            // In Production, exception details are hidden and the Error action's text is shown
            // instead.
            using var factory = new UsWebFactory { Environment = "Production" };
            var response = await factory.CreateClient().GetAsync("/ustest/throw");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("系统出错", await response.Content.ReadAsStringAsync());
        }
    }
}
