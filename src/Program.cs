/*
 * Runs either as a Windows service hosting Razor Pages and a background import worker, or as a
 * one-off account import when the first argument matches the importer's command. An optional local
 * JSON file overrides the default configuration, and startup stops if the ValridexDb connection
 * string is missing. Database migrations are applied before either mode continues.
 */
using System;
using System.IO;
using RalviBex.Data;
using RalviBex.Services;
using RalviBex.Tools;
using RalviBex.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

// الوضع العادي: يبدأ عبر sc start RalviBexService
// استيراد الحسابات: RalviBex.exe import-accounts
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// An SE_CACHE_PATH already set in the environment is kept; only an unset or empty value gets the
// default folder.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SE_CACHE_PATH")))
{
    Environment.SetEnvironmentVariable("SE_CACHE_PATH",
        Path.Combine(AppContext.BaseDirectory, "selenium-cache"));
}

var importMode = args.Length > 0 &&
                 args[0].Equals(AccountImporter.Command, StringComparison.OrdinalIgnoreCase);

// In import mode, args go only to the importer, so its arguments are never read as configuration
// switches.
var builder = WebApplication.CreateBuilder(importMode ? Array.Empty<string>() : args);
// This file is added after the default sources, so its values win.
builder.Configuration.AddJsonFile(Path.Combine(builder.Environment.ContentRootPath, "appsettings.Local.json"),
    optional: true, reloadOnChange: true);

builder.Services.AddWindowsService(options => options.ServiceName = "RalviBexService");

builder.Services.AddSerilog((services, config) => config
    .ReadFrom.Configuration(builder.Configuration));

var mySqlConnectionString = builder.Configuration.GetConnectionString("ValridexDb");
if (string.IsNullOrWhiteSpace(mySqlConnectionString))
{
    throw new InvalidOperationException(
        "سلسلة الاتصال ValridexDb غير موجودة - أنشئ appsettings.Local.json بجانب البرنامج (انظر appsettings.Local.example.json)");
}

builder.Services.AddDbContext<ValridexDbContext>(options =>
    options.UseMySQL(mySqlConnectionString), ServiceLifetime.Scoped);

builder.Services.Configure<ValridexOptions>(builder.Configuration.GetSection("ValridexOptions"));
builder.Services.AddHttpClient();
builder.Services.AddScoped<IValridexGdsService, ValridexGdsService>();
builder.Services.AddScoped<IVidcomHtmlParser, VidcomHtmlParser>();
builder.Services.AddScoped<ISqliteTicketStore, SqliteTicketStore>();
builder.Services.AddScoped<IVidcomImportService, VidcomImportService>();
builder.Services.AddScoped<IPnrEnrichmentService, PnrEnrichmentService>();
builder.Services.AddSingleton<WorkerStatusService>();
builder.Services.AddSingleton<AutoUpdateService>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService<ValridexImportWorker>();
builder.Services.AddRazorPages();

var app = builder.Build();
// The scoped DbContext needs its own scope here, since no request exists yet.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ValridexDbContext>();
    await db.Database.MigrateAsync();
    if (importMode)
    {
        // The importer's result becomes the process exit code. Returning here means the hosted
        // worker and web pipeline never start.
        Environment.ExitCode = await AccountImporter.RunAsync(args, db);
        return;
    }
}

app.UseStaticFiles();
app.UseRouting();
app.MapRazorPages();
// Starts the hosted import worker and serves pages until the service stops.
await app.RunAsync();
