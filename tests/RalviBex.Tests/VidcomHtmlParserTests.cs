/*
 * Tests VidcomHtmlParser.Parse, which turns a report page into ticket rows for a given sign id and
 * currency, and the status normaliser NormalizeStatus. Header holds the report's column titles,
 * and Row wraps its cells in td tags.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RalviBex.Services;

namespace RalviBex.Tests;

public class VidcomHtmlParserTests
{
    private static readonly VidcomHtmlParser Parser = new(NullLogger<VidcomHtmlParser>.Instance);

    private const string Header =
        "<tr><th>Passenger Name</th><th>PNR</th><th>Route</th><th>Class</th><th>Ticket</th>" +
        "<th>Date of Issue (Local)</th><th>FLT</th><th>Flight Date</th><th>Status</th><th>Face Value</th>" +
        "<th>Total Tax</th><th>Comm</th><th>Net Fare</th><th>Agent ID</th><th>Running Credit Value (LYD)</th></tr>";

    private static string Row(params string[] cells) => "<tr>" + string.Concat(cells.Select(c => $"<td>{c}</td>")) + "</tr>";

    [Fact]
    public void Parse_ReadsColumnsByHeaderFromTheLastTable()
    {
        var html = "<html><body><table><tr><td>menu</td></tr></table><table>" + Header +
                   Row("ALI/AHMED MR", "ABC123", "TIP-IST", "Y", "022 8340464960/1", "05/03/2026", "TK 123",
                       "10/03/2026", " tkt ", "1,250.50", "80", "12.5", "1,318.00", "ag7", "-4,500.25") +
                   Row("SARA MS", "XYZ789", "TIP-CAI", "Y", "022-8340464961/2", "05/03/2026", "MS 1",
                       "11/03/2026", "EXCH", "x", "", "0", "100", "AG8", "0") +
                   Row("", "", "", "", "", "", "", "", "", "", "", "", "", "", "") +
                   Row("SHORT", "ROW") +
                   "</table></body></html>";

        // Only the last table is read, so the menu table is ignored and columns are found by their
        // header text. The empty row and the two-cell row are dropped, leaving 2 rows.
        var rows = Parser.Parse(html, 42, "LYD");

        Assert.Equal(2, rows.Count);
        var a = rows[0];
        Assert.Equal(("ALI/AHMED MR", "ABC123", "TIP-IST", "Y", "05/03/2026", "TK 123", "10/03/2026", "ag7"),
            (a.PaxName, a.Pnr, a.Route, a.TktClass, a.IssueDate, a.Flt, a.FlightDate, a.AgentId));
        // "022 8340464960/1" splits into carrier 022, ticket 8340464960 and coupon 1, and " tkt "
        // is trimmed and upper-cased. Amounts lose their thousands separators, so "1,250.50"
        // becomes 1250.50.
        Assert.Equal(("8340464960", "022", "1", "TKT"), (a.Ticket, a.CarrierId, a.Coupon, a.Status));
        Assert.Equal((1250.50m, 80m, 12.5m, 1318m, -4500.25m), (a.Fare, a.TotalTax, a.Comm, a.Total, a.Balance));
        Assert.Equal((42, "LYD", false, false), (a.SignId, a.Curr, a.IsUpdated, a.IsTransfered));

        var b = rows[1];
        // A hyphenated number stays whole with no carrier, and the coupon comes from after the
        // '/'. EXCH becomes MiscStatus, and "x" and "" amounts become 0.
        Assert.Equal(("022-8340464961", null, "2"), (b.Ticket, b.CarrierId, b.Coupon));
        Assert.Equal((VidcomHtmlParser.MiscStatus, 0m, 0m), (b.Status, b.Fare, b.TotalTax));
    }

    [Fact]
    public void Parse_GivesNothingWithoutTableOrKeyColumns()
    {
        Assert.Empty(Parser.Parse("<html><body>انتهت الجلسة</body></html>", 1, "LYD"));
        // A table holding only the Passenger Name and Ticket columns lacks other required columns,
        // so nothing is parsed.
        Assert.Empty(Parser.Parse("<table><tr><th>Passenger Name</th><th>Ticket</th></tr>" +
                                  Row("A", "022 1234567890") + "</table>", 1, "LYD"));
    }

    [Fact]
    public void NormalizeStatus_KeepsStandardValuesAndMapsTheRestToMisc()
    {
        // Values are trimmed and upper-cased. Known statuses are kept, an unknown one becomes MD,
        // and a blank one becomes null.
        Assert.Equal(new[] { "VO", "VOID", "RF", "MD", null },
            new[] { "vo", " VOID ", "Rf", "XYZ", " " }.Select(VidcomHtmlParser.NormalizeStatus));
    }
}
