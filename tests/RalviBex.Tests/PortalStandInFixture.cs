using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using RalviBex.Stubs;

namespace RalviBex.Tests;

/// <summary>
/// The portal and licence stand-ins (stubs/) on a loopback port, with a data file of today's
/// tickets: agent1 has two tickets today (PNRA01, PNRB02) and one yesterday; agent2 one today.
/// </summary>
public class PortalStandInFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    public string BaseUrl { get; private set; } = "";
    public string LoginUrl => BaseUrl + "/Valridex/VARS/Agent/login.aspx";

    public async Task InitializeAsync()
    {
        var today = DateTime.Today;
        object Ticket(string user, DateTime issued, string pnr, string ticket, string agentId) => new
        {
            user, issued, passenger = "PAX/" + ticket, pnr, route = "TIP-IST", @class = "Y", ticket, flight = "TK 648",
            flightDate = "20/12/2026", status = "TKT", fare = 1250.5m, tax = 80m, comm = 12.5m, net = 1318m, agentId, balance = -4500m
        };
        var data = new
        {
            users = new[] { new { userName = "agent1", password = "pass1" }, new { userName = "agent2", password = "pass2" } },
            tickets = new[]
            {
                Ticket("agent1", today.AddHours(9), "PNRA01", "022 8340464960/1", "AG1"),
                Ticket("agent1", today.AddHours(10), "PNRB02", "022-8340464961/2", "AG2"),
                Ticket("agent1", today.AddDays(-1).AddHours(9), "PNRC03", "022 8340464962/1", "AG1"),
                Ticket("agent2", today.AddHours(9), "PNRD04", "022 8340464963/1", "AG1"),
            },
            pnrs = new Dictionary<string, string[]>
            {
                ["PNRA01"] = ["ADDRESS1 RALNEREX 111", "ADDRESS2 RALNEREX 222", "PHONE RALNEREX 333"],
                ["PNRB02"] = ["EMAIL X@Y.LY", "NOTE RALNEREX-555"],
            }
        };
        // A folder of its own as content root: the test folder's appsettings.json is the program's.
        var dir = Directory.CreateTempSubdirectory("ralvibex-portal-").FullName;
        var file = Path.Combine(dir, "portal-data.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(data));

        _app = RalviBex.Stubs.Program.Build(["--urls", "http://127.0.0.1:0", "--contentRoot", dir, "--DataFile", file]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
