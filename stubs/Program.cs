// Stand-in host: serves the Valridex agent portal stand-in (PortalStandIn.cs) and the licence
// server stand-in (LicenseServerStandIn.cs) on one address, e.g.
//   dotnet RalviBex.Stubs.dll --urls http://127.0.0.1:5100 [--DataFile portal-data.json]
namespace RalviBex.Stubs;

public static class Program
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The portal's services answer with .NET property names ("d": {"Result", ...}).
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var dataFile = app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "portal-data.json");
        PortalStandIn.Map(app, PortalData.Load(dataFile));
        LicenseServerStandIn.Map(app);
        return app;
    }
}
