/*
 * Runs the program against a database named from a fresh GUID for each factory instance, and drops
 * that database when the factory is disposed. The constructor merges the caller's settings over
 * the defaults, and ConfigureWebHost applies the merged settings to the host. NewDb opens a
 * separate context on the same database so tests can check what the program wrote. PostFormAsync
 * drives a Razor page form the way a browser would.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RalviBex.Data;

namespace RalviBex.Tests;

/// <summary>
/// The real program (Program.cs) in a test host, in the Production environment so the licence
/// check stays in force, on a database of its own that the program's start creates.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;
    public string DatabaseName { get; } = "rbx_app_" + Guid.NewGuid().ToString("N")[..16];
    public string ConnectionString => $"{TestDatabase.Server}Database={DatabaseName};";

    public AppFactory(Dictionary<string, string?>? settings = null)
    {
        _settings = new Dictionary<string, string?>
        {
            ["ConnectionStrings:ValridexDb"] = ConnectionString,
            ["ValridexOptions:AutoUpdateEnabled"] = "false",
        };
        // Caller entries are applied after the defaults, so they can replace the connection string
        // or the auto-update flag.
        foreach (var (key, value) in settings ?? new()) _settings[key] = value;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        foreach (var (key, value) in _settings) builder.UseSetting(key, value);
    }

    public ValridexDbContext NewDb() => TestDatabase.Open(ConnectionString);

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public override async ValueTask DisposeAsync()
    {
        // The host is disposed first, so the program is done with the database before it is
        // dropped.
        await base.DisposeAsync();
        await using var db = NewDb();
        await db.Database.EnsureDeletedAsync();
    }

    /// <summary>Posts a form of the page with its antiforgery token, following the redirect.</summary>
    public static async Task<string> PostFormAsync(HttpClient client, string page, string handler,
        Dictionary<string, string>? fields = null)
    {
        var html = await client.GetStringAsync(page);
        // The pattern only matches when the attributes appear in exactly this order: name, type,
        // value.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = new Dictionary<string, string>(fields ?? new()) { ["__RequestVerificationToken"] = token };
        // An empty handler posts to the page itself; a handler named "Save" posts to
        // page?handler=Save.
        var url = handler == "" ? page : $"{page}?handler={handler}";
        var response = await client.PostAsync(url, new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The body is HTML-decoded so that assertions can compare plain text rather than entities.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }
}
