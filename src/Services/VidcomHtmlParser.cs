using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using RalviBex.Models;

namespace RalviBex.Services
{
    /// <summary>
    /// Maps the 'salesreport' HTML table to VidcomData rows.
    ///
    /// Uses HeaderMap to locate columns by header name instead of by fixed index.
    /// Missing cells no longer cause skips - columns are read as null if absent.
    ///          Logs how many rows were skipped.
    /// Status is gated by an allowlist; anything unexpected becomes "MD".
    /// </summary>
    public class VidcomHtmlParser : IVidcomHtmlParser
    {
        private readonly ILogger<VidcomHtmlParser> _logger;

        // Header name (normalized) to VidcomData property name
        private static readonly Dictionary<string, string> HeaderMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["passengername"]   = "PaxName",
            ["pnr"]             = "Pnr",
            ["route"]           = "Route",
            ["class"]           = "TktClass",
            ["ticket"]          = "Ticket",
            ["dateofissuelocal"] = "IssueDate",
            ["flt"]             = "Flt",
            ["flightdate"]      = "FlightDate",
            ["status"]          = "Status",
            ["facevalue"]       = "Fare",
            ["totaltax"]        = "TotalTax",
            ["comm"]            = "Comm",
            ["netfare"]         = "Total",
            ["agentid"]         = "AgentId",
            // The balance column title carries the live currency inside it,
            // so the header is matched by prefix - handled in the code below.
        };

        /// <summary>
        /// Normalized balance headers start with this text and end with the currency, so they are
        /// matched by prefix rather than through HeaderMap.
        /// </summary>
        private const string BalanceHeaderPrefix = "runningcreditvalue";

        /// <summary>Status that every unrecognized value is mapped to.</summary>
        public const string MiscStatus = "MD";

        // Known standard statuses. Anything outside this list becomes "Miscellaneous".
        private static readonly HashSet<string> StandardStatuses = new(StringComparer.OrdinalIgnoreCase)
        {
            "NW", "TKT", "ETKT", "VO", "VOID", "RF", "REFUND"
        };

        public VidcomHtmlParser(ILogger<VidcomHtmlParser> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Maps the Status value from Valridex into one of the standard values.
        /// Standard statuses are kept as-is; anything unexpected becomes "Miscellaneous".
        /// </summary>
        public static string NormalizeStatus(string? raw)
        {
            // A blank cell yields null, so an empty status stays empty instead of becoming MD.
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Trim and uppercase before comparison
            var normalized = raw.Trim().ToUpperInvariant();
            // Matching ignores case and surrounding spaces, so " tkt " becomes "TKT" and "XYZ"
            // becomes "MD". VO and VOID stay distinct values and are not merged.
            return StandardStatuses.Contains(normalized) ? normalized : MiscStatus;
        }

        /// <summary>
        /// Returns an empty list, without throwing, when there is no table, no rows, no header
        /// cells, or no Ticket or Pnr column. Every returned row carries the given signId and
        /// currency.
        /// </summary>
        public List<VidcomData> Parse(string html, int signId, string currency)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // HtmlAgilityPack returns null rather than an empty collection when nothing matches,
            // hence the null checks below.
            var tables = doc.DocumentNode.SelectNodes("//table");

            var results = new List<VidcomData>();

            _logger.LogInformation("[تشخيص المحلل] طول HTML: {Length} حرف، عدد الجداول الموجودة: {TableCount}",
                html.Length, tables?.Count ?? 0);

            if (tables is null || tables.Count == 0)
            {
                _logger.LogWarning("[تشخيص المحلل] لم يُعثر على أي جدول <table> في الصفحة إطلاقاً");
                return results; // Sign-in failed or the page is not what is expected
            }

            // The main results table is expected to be the last <table> on the page.
            var table = tables[tables.Count - 1];
            var rows = table.SelectNodes(".//tr");

            _logger.LogInformation("[تشخيص المحلل] الجدول الأخير يحتوي {RowCount} صف (tr)", rows?.Count ?? 0);

            if (rows is null || rows.Count == 0) return results;

            // Row 0 is the header row - it defines the column structure.
            var headerCells = rows[0].SelectNodes(".//td|.//th");
            if (headerCells is null)
            {
                _logger.LogWarning("[تشخيص المحلل] الصف الأول لا يحتوي أي خلايا td/th");
                return results;
            }

            // Diagnostic: log the raw text of headers before normalization, to confirm
            // what the page actually returns vs. what our HeaderMap expects.
            var rawHeaders = headerCells.Select(c => HtmlEntity.DeEntitize(c.InnerText).Trim()).ToList();
            _logger.LogInformation(
                "[تشخيص المحلل] نصوص صف العناوين ({Count} خلية): {Headers}",
                rawHeaders.Count, string.Join(" | ", rawHeaders));

            // Build mapping: propertyName => column index, based on the header text.
            var idx = new Dictionary<string, int>();
            for (int i = 0; i < headerCells.Count; i++)
            {
                // Normalizing lets spacing and punctuation vary, e.g. "Date of Issue (Local)"
                // becomes "dateofissuelocal".
                var header = Normalize(HtmlEntity.DeEntitize(headerCells[i].InnerText));
                // If two headers normalize to the same name, the later column wins.
                if (HeaderMap.TryGetValue(header, out var prop))
                    idx[prop] = i;
                else if (header.StartsWith(BalanceHeaderPrefix, StringComparison.Ordinal))
                    idx["Balance"] = i; // The column index is what matters; the name is irrelevant.
            }

            _logger.LogInformation(
                "[تشخيص المحلل] الحقول التي تم التعرف عليها ({Count}/{Total}): {Fields}",
                idx.Count, HeaderMap.Count + 1,
                string.Join(", ", idx.Select(kv => $"{kv.Key}={kv.Value}")));

            // Fail fast on a header mismatch: if the key columns were not found,
            // log once instead of emitting a warning for every single data row.
            if (!idx.ContainsKey("Ticket") || !idx.ContainsKey("Pnr"))
            {
                _logger.LogWarning(
                    "[تشخيص المحلل] لم يُعثر على حقلي Ticket أو Pnr في صف العناوين - سيتم إيقاف التحليل");
                return results;
            }

            // Do not skip the entire row when a cell is missing; only skip when the row is structurally short.
            int skippedDueToShortRow = 0;
            int skippedEmpty = 0;
            // Safe to call Max here because Ticket is known to be present. If the highest mapped
            // column is index 16, a row needs at least 17 cells.
            int maxIndex = idx.Values.Max();

            for (int r = 1; r < rows.Count; r++)
            {
                var cells = rows[r].SelectNodes(".//td");
                if (cells is null) continue;

                if (cells.Count <= maxIndex)
                {
                    // Shorter than the header row - we cannot read the required columns
                    skippedDueToShortRow++;
                    continue;
                }

                var values = cells.Select(c => HtmlEntity.DeEntitize(c.InnerText).Trim()).ToArray();

                // Spacer and separator rows, with every cell blank, are counted and skipped rather
                // than emitted.
                if (values.All(string.IsNullOrWhiteSpace))
                {
                    skippedEmpty++;
                    continue;
                }

                results.Add(MapRow(values, idx, signId, currency));
            }

            _logger.LogInformation(
                "[تشخيص المحلل] النتيجة النهائية: {Result} صف مُستخرج، {SkippedShort} صف تجاهلناه لقصر عدد أعمدته، {SkippedEmpty} صف فارغ تماماً",
                results.Count, skippedDueToShortRow, skippedEmpty);

            return results;
        }

        /// <summary>
        /// Uses idx[prop] instead of fixed indices, and the Cell() helper returns null for a missing cell.
        /// </summary>
        private static VidcomData MapRow(string[] v, Dictionary<string, int> idx, int signId, string currency)
        {
            // Local helper: returns null when the cell is missing or empty instead of throwing an IndexOutOfRange exception.
            string? Cell(string field) =>
                idx.TryGetValue(field, out var i) && i < v.Length ? v[i] : null;

            // The coupon number may appear attached to the ticket itself (separated by a slash),
            // and the carrier code may precede the ticket separated by a space:
            //   "022 8340464960/1" -> Ticket "8340464960", CarrierId "022", Coupon "1"
            //   "022-8340464960/1" -> Ticket "022-8340464960", CarrierId null, Coupon "1"
            var (ticket, carrierId, coupon) = NormalizeTicket(Cell("Ticket"));

            return new VidcomData
            {
                PaxName      = Cell("PaxName"),
                Pnr          = Cell("Pnr"),
                Route        = Cell("Route"),
                TktClass     = Cell("TktClass"),
                Ticket       = ticket,
                Coupon       = coupon,
                CarrierId    = carrierId,
                IssueDate    = Cell("IssueDate"),
                Flt          = Cell("Flt"),
                FlightDate   = Cell("FlightDate"),
                Status       = NormalizeStatus(Cell("Status")),
                Fare         = ParseDecimal(Cell("Fare")),
                TotalTax     = ParseDecimal(Cell("TotalTax")),
                Comm         = ParseDecimal(Cell("Comm")),
                Total        = ParseDecimal(Cell("Total")),
                AgentId      = Cell("AgentId"),
                Balance      = ParseDecimal(Cell("Balance")),
                SignId       = signId,
                Curr             = currency,
                InsertedDate     = DateTime.Now,
                IsTransfered     = false,
                IsUpdated        = false
            };
        }

        /// <summary>
        /// Parses a Valridex "Ticket" cell into (ticket, carrierId, coupon).
        ///   "022 8340464960/1" -> ("8340464960", "022", "1")
        ///   "022 8340464960"   -> ("8340464960", "022", null)
        ///   "022-8340464960/1" -> ("022-8340464960", null, "1")
        /// </summary>
        private static (string? ticket, string? carrierId, string? coupon) NormalizeTicket(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return (null, null, null);

            // "<digits> <digits>[/<coupon>]" - space-separated carrier and ticket
            var spaced = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"^(\d{3})\s+(\d+)(?:/(\d+))?$");
            if (spaced.Success)
            {
                var carrier = spaced.Groups[1].Value;
                var ticket = spaced.Groups[2].Value;
                string? coupon = spaced.Groups[3].Success ? spaced.Groups[3].Value : null;
                return (ticket, carrier, coupon);
            }

            // Any other form: only a trailing "/<coupon>" is split off, e.g. "022-8340464960/1"
            var dashed = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"/(\d+)$");
            // The match index points at the slash in the trimmed text, so the slice is taken from
            // that same trimmed text. For "022-8340464960/1" it keeps the first 14 characters.
            var cleaned = dashed.Success ? raw.Trim()[..dashed.Index] : raw.Trim(); // e.g. "022-8340464960"

            return (cleaned,
                    null,
                    dashed.Success ? dashed.Groups[1].Value : null);
        }

        private static string Normalize(string header)
        {
            // Remove everything except ASCII letters and digits, convert to lowercase for comparison
            var clean = System.Text.RegularExpressions.Regex.Replace(header, @"[^a-zA-Z0-9]", "");
            return clean.ToLowerInvariant();
        }

        private static decimal ParseDecimal(string? raw)
        {
            // A blank or unparseable amount becomes 0, so it cannot be told apart from a real
            // zero.
            if (string.IsNullOrWhiteSpace(raw)) return 0m;
            // Thousands separator is the comma, the decimal point is the dot
            var cleaned = raw.Replace(",", string.Empty).Trim();
            return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
        }
    }
}
