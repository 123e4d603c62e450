// Stand-in for the licence server that LicenseService asks (GET /api/v1/license). It can't be had
// here, and this one always refuses: every key gets 401, so the program's licence check stays in
// force and no company is read.
namespace RalviBex.Stubs;

public static class LicenseServerStandIn
{
    public static void Map(WebApplication app) =>
        app.MapGet("/api/v1/license", () => Results.Unauthorized());
}
