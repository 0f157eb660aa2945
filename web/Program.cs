/*
 * Configures the web host: services for the app, localization, Swagger, JSON and runtime
 * compilation. Then comes the middleware, in this order: the no-access check, debug, localization,
 * Swagger, the folder and app middleware, and the special routes.
 */
using Us.Core.Common.Extensions;

var builder = WebApplication.CreateBuilder(args);
WebAppInitV2.ConfigureServices(builder.Services, builder.Configuration);
builder.Services.AddKiopLocalization(builder.Configuration);
builder.Services.AddSwaggerDoc(builder, isExportAI: builder.Configuration.GetValue<bool>("SwaggerExportAI"));
builder.Services.UpdateJsonConfig();
builder.Services.AddKRuntimeCompilation(builder.Environment);

var app = builder.Build();
app.KNoAccessMiddleware();
app.KDebugMiddleware(app.Environment);
app.UseKiopLocalization();
app.AddSwaggerDoc(builder);
app.AddKDir_KMP();
app.AddKDir_KVP();
WebAppInitV2.ConfigureMiddleware(app, app.Environment);
app.KMapSpecialRoutes();
app.Run();

public partial class Program { }
