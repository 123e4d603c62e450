// Stand-in for the Valridex agent portal, which can't be had here. It serves what
// src/Services/ValridexGdsService.cs drives, from the users, tickets and PNR contact lines of
// PortalData: the login page (jQuery click handler calling the DoLogin service, an alert for an
// empty field), the home page with its quick-entry tab, the sales report viewer for a quick-entry
// session, and the PNR page.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalviBex.Stubs;

public static class PortalStandIn
{
    private const string AuthCookie = "VarsAuth";
    private const string Jquery = "/usr/share/javascript/jquery/jquery.min.js";

    public static void Map(WebApplication app, PortalData data)
    {
        var logins = new ConcurrentDictionary<string, string>();   // cookie token -> user
        var sessions = new ConcurrentDictionary<string, (string User, DateOnly From, DateOnly To)>();

        string? SignedIn(HttpContext ctx) =>
            ctx.Request.Cookies[AuthCookie] is { } token && logins.TryGetValue(token, out var user) ? user : null;

        (string User, DateOnly From, DateOnly To)? Session(HttpContext ctx) =>
            ctx.Request.Query["varssessionid"].ToString().Split('$')[0] is var id && sessions.TryGetValue(id, out var s) ? s : null;

        app.MapGet("/js/jquery.min.js", () => Results.File(Jquery, "text/javascript"));

        var agent = app.MapGroup("/{site}/VARS/Agent");

        agent.MapGet("/login.aspx", () => Page("Valridex - Login", """
            <input id="txtSineCode" type="text" />
            <input id="txtPassword" type="password" />
            <input id="btnLogin" name="btnLogin" type="button" value="Login" />
            <span id="lblError"></span>
            <script>
            $(function () {
              $("#btnLogin").on("click", function () {
                if (!$("#txtSineCode").val() || !$("#txtPassword").val()) { alert("Enter the sign code and the password"); return; }
                $.ajax({
                  url: "WebServices/LoginWs.asmx/DoLogin", type: "POST", contentType: "application/json; charset=utf-8",
                  data: JSON.stringify({ loginRq: { UserName: $("#txtSineCode").val(), Password: $("#txtPassword").val() } }),
                  success: function (r) { if (r.d.Result === "OK") location.href = r.d.NextURL; else $("#lblError").text(r.d.ErrorMsg); }
                });
              });
            });
            </script>
            """));

        agent.MapPost("/WebServices/LoginWs.asmx/DoLogin", async (HttpContext ctx) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var rq = body.RootElement.GetProperty("loginRq");
            var userName = rq.GetProperty("UserName").GetString();
            var password = rq.GetProperty("Password").GetString();
            var user = data.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase) && u.Password == password);
            if (user == null)
                return Results.Json(new { d = new { Result = "ERROR", NextURL = (string?)null, ErrorMsg = "Invalid sign code or password" } });

            var token = Guid.NewGuid().ToString("N");
            logins[token] = user.UserName;
            ctx.Response.Cookies.Append(AuthCookie, token, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Json(new { d = new { Result = "OK", NextURL = "home.aspx", ErrorMsg = (string?)null } });
        });

        agent.MapGet("/home.aspx", (HttpContext ctx) => SignedIn(ctx) is { } user
            ? Page("Valridex - " + user, Tabs("""
                <div id="tab-1" class="tab"><p>Open a PNR from the reservations page.</p></div>
                <div id="tab-2" class="tab" style="display:none">
                  <form method="get" action="quickentry.aspx">
                    <input id="ContentPlaceHolder1_ContentPlaceHolder1_txtQuickEntryCommand" name="cmd" type="text" />
                    <button id="btnQuickEntry" type="submit">Go</button>
                  </form>
                </div>
                """) + $"<p id=\"quickError\">{Encode(ctx.Request.Query["error"])}</p>")
            : Results.Redirect("login.aspx"));

        // Quick entry "sr/05Mar/05Mar": a sales report session of the signed-in user for those days.
        agent.MapGet("/quickentry.aspx", (HttpContext ctx) =>
        {
            if (SignedIn(ctx) is not { } user) return Results.Redirect("login.aspx");
            var m = Regex.Match(ctx.Request.Query["cmd"].ToString().Trim(), @"^sr/(\d{2}[A-Za-z]{3})/(\d{2}[A-Za-z]{3})$");
            if (!m.Success || ReportDay(m.Groups[1].Value) is not { } from || ReportDay(m.Groups[2].Value) is not { } to)
                return Results.Redirect("home.aspx?error=" + Uri.EscapeDataString("Unknown command"));

            var id = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            sessions[id] = (user, from, to);
            return Results.Redirect("salesreport.aspx?VarsSessionID=" + id);
        });

        agent.MapGet("/salesreport.aspx", (HttpContext ctx) => Session(ctx) is { } s
            ? Page("Sales report", $"<p>Sales report of {Encode(s.User)}, {s.From:dd MMM yyyy} - {s.To:dd MMM yyyy}.</p>")
            : Results.Redirect("login.aspx"));

        // The report viewer is fetched without cookies: the session id carries the user and days.
        agent.MapGet("/Viewer.aspx", (HttpContext ctx) =>
        {
            if (Session(ctx) is not { } s) return Page("Viewer", "<p>Session expired.</p>");
            var currency = ctx.Request.Query["varssessionid"].ToString().Split('*').ElementAtOrDefault(1) ?? "LYD";
            var html = new StringBuilder("<table><tr><td>Sales Report</td></tr></table><table class=\"salesreport\">");
            html.Append("<tr><th>Passenger Name</th><th>PNR</th><th>Route</th><th>Class</th><th>Ticket</th>" +
                        "<th>Date of Issue (Local)</th><th>FLT</th><th>Flight Date</th><th>Status</th><th>Face Value</th>" +
                        $"<th>Total Tax</th><th>Comm</th><th>Net Fare</th><th>Agent ID</th><th>Running Credit Value ({Encode(currency)})</th></tr>");
            foreach (var t in data.Tickets.Where(t => string.Equals(t.User, s.User, StringComparison.OrdinalIgnoreCase)
                         && DateOnly.FromDateTime(t.Issued) >= s.From && DateOnly.FromDateTime(t.Issued) <= s.To))
            {
                html.Append("<tr>");
                foreach (var cell in new[]
                {
                    t.Passenger, t.Pnr, t.Route, t.Class, t.Ticket, t.Issued.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                    t.Flight, t.FlightDate, t.Status, Money(t.Fare), Money(t.Tax), Money(t.Comm), Money(t.Net), t.AgentId, Money(t.Balance)
                })
                    html.Append("<td>").Append(Encode(cell)).Append("</td>");
                html.Append("</tr>");
            }
            return Page("Viewer", html.Append("</table>").ToString());
        });

        agent.MapGet("/res/pnr.aspx", (HttpContext ctx) =>
        {
            if (Session(ctx) is null) return Results.Redirect("../login.aspx");
            var sessionId = ctx.Request.Query["varssessionid"].ToString();
            var rloc = ctx.Request.Query["rloc"].ToString().Trim().ToUpperInvariant();
            var result = "";
            if (rloc != "")
            {
                result = data.Pnrs.FirstOrDefault(p => string.Equals(p.Key, rloc, StringComparison.OrdinalIgnoreCase)).Value is { } lines
                    ? $"<h3>PNR {Encode(rloc)}</h3><table id=\"ctl00_tblPNRDisplayContacts\"><tbody>" +
                      string.Concat(lines.Select(l => $"<tr><td>{Encode(l)}</td></tr>")) + "</tbody></table>"
                    : $"<p>PNR {Encode(rloc)} not found.</p>";
            }
            return Page("Reservations", Tabs($"""
                <div id="tab-1" class="tab" style="display:none">
                  <form method="get" action="pnr.aspx">
                    <input type="hidden" name="page" value="1.1" />
                    <input type="hidden" name="varssessionid" value="{Encode(sessionId)}" />
                    <input id="ContentPlaceHolder1_ContentPlaceHolder1_tbRLOC" name="rloc" type="text" />
                    <button id="OpenButton" type="submit">Open</button>
                  </form>
                </div>
                <div id="tab-2" class="tab" style="display:none"><p>Quick entry is on the home page.</p></div>
                """) + result);
        });
    }

    /// <summary>"05Mar": the latest such day that is not after today.</summary>
    private static DateOnly? ReportDay(string text)
    {
        if (!DateTime.TryParseExact(text + DateTime.Today.Year, "ddMMMyyyy", CultureInfo.GetCultureInfo("en-US"),
                DateTimeStyles.None, out var day))
            return null;
        return DateOnly.FromDateTime(day > DateTime.Today ? day.AddYears(-1) : day);
    }

    private static string Tabs(string panels) => """
        <ul class="tabs">
          <li><a id="ui-id-1" href="#" data-tab="tab-1">PNR</a></li>
          <li><a id="ui-id-2" href="#" data-tab="tab-2">Quick Entry</a></li>
        </ul>
        """ + panels + """
        <script>
        $(".tabs a").on("click", function (e) { e.preventDefault(); $(".tab").hide(); $("#" + $(this).data("tab")).show(); });
        </script>
        """;

    private static IResult Page(string title, string body) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>{Encode(title)}</title>" +
        $"<script src=\"/js/jquery.min.js\"></script></head><body>{body}</body></html>", "text/html; charset=utf-8");

    private static string Money(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);

    private static string Encode(string? text) => WebUtility.HtmlEncode(text ?? "");
}
