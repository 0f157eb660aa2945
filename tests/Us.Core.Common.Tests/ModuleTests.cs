/*
 * Tests module loading from usconfig/bhp.json, the folders added for Razor runtime compilation,
 * and the basic and KVCS route maps. The route tests run on bare hosts that skip the Program
 * setup.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Us.Core.Common.Extensions;
using Us.Core.FrameWork.UsTools;

namespace Us.Core.Common.Tests
{
    public class ModuleTests
    {
        [Fact]
        public async Task BhpModules_ListedAreLoaded_AbsentListLoadsNothing()
        {
            var file = UsKMapPath.UsPath("/usconfig/bhp.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Lists the test assembly itself as a module; with WithModule off, this listing is the
            // only way its controllers are registered.
            File.WriteAllText(file, "[{\"AssemblyName\":\"Us.Core.Common.Tests\",\"ViewNamespace\":\"Us.Core.Common.Tests\"}]");
            try
            {
                using var listed = new UsWebFactory { WithModule = false };
                Assert.Equal("uuid/Rucim/Login", await listed.CreateClient().GetStringAsync("/uuid/rucim/login"));
            }
            finally
            {
                // Deleting the file in finally keeps the list from leaking into other hosts.
                File.Delete(file);
            }
            using var none = new UsWebFactory { WithModule = false };
            // With no file, the same route has no controller and answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await none.CreateClient().GetAsync("/uuid/rucim/login")).StatusCode);
        }

        [Fact]
        public void RuntimeCompilation_AddsSiblingViewFolders_SkipsHostAndStaticOnes()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            // views holds only Areas, host also has Program.cs, static also has wwwroot, and plain
            // has no Areas.
            foreach (var dir in new[] { "views/Areas", "host/Areas", "static/Areas", "static/wwwroot", "plain" })
                Directory.CreateDirectory(Path.Combine(root, dir));
            File.WriteAllText(Path.Combine(root, "host", "Program.cs"), "");

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Development" });
            builder.Services.AddKRuntimeCompilation(builder.Environment, root);
#pragma warning disable ASPDEPR003
            // The options are read from a built provider so that the configured setup runs and the
            // file provider list can be inspected.
            var providers = builder.Services.BuildServiceProvider().GetRequiredService<IOptions<MvcRazorRuntimeCompilationOptions>>().Value.FileProviders;
#pragma warning restore ASPDEPR003
            // Only the views folder is expected; PhysicalFileProvider reports its root with a
            // trailing separator.
            Assert.Equal([Path.Combine(root, "views") + "/"], providers.OfType<PhysicalFileProvider>().Select(p => p.Root));
        }

        /// <summary>
        /// Builds a test-server app with only MVC and this test assembly's controllers, lets the
        /// caller map routes, then starts the app and returns its client.
        /// </summary>
        private static async Task<HttpClient> UsRouteApp(Func<WebApplication, WebApplication> mapRoutes)
        {
            // Naming the web project as the application makes MVC load its parts, including the
            // Login view that the route tests render.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = "Us.Core.Web" });
            builder.WebHost.UseTestServer();
            builder.Services.AddControllersWithViews().AddApplicationPart(typeof(UsWebFactory).Assembly);
            var app = mapRoutes(builder.Build());
            await app.StartAsync();
            return app.GetTestClient();
        }

        [Fact]
        public async Task BasicRoutes_ReachNamedControllers()
        {
            var client = await UsRouteApp(app => app.KMapBasicRoutes());
            Assert.Contains("<h1>登录</h1>", await client.GetStringAsync("/"));
            Assert.Contains("<h1>登录</h1>", await client.GetStringAsync("/login/1"));
            Assert.Equal("uuid/UsMain/Index", await client.GetStringAsync("/uuid"));
            Assert.Equal("uuid/Rucim/Login", await client.GetStringAsync("/uuid/rucim/login"));
        }

        [Fact]
        public async Task KvcsRoutes_ReachNamedControllers()
        {
            var client = await UsRouteApp(app => app.KMapBasicKVCSRoutes());
            Assert.Equal("/Index/Default", await client.GetStringAsync("/"));
            Assert.Equal("/Index/Default", await client.GetStringAsync("/default"));
            Assert.Equal("/Index/Index", await client.GetStringAsync("/index"));
            Assert.Equal("/Index/Login", await client.GetStringAsync("/login/1"));
            Assert.Equal("uuid/UsMain/Index", await client.GetStringAsync("/uuid"));
        }
    }
}
