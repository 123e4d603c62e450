using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalviBex.Data;
using RalviBex.Models;

namespace RalviBex.Services
{
    /// <summary>
    /// Writes parsed Valridex rows to the company's destination databases
    /// (MySQL through the DbContext, SQLite through the ticket store).
    /// </summary>
    public class VidcomImportService : IVidcomImportService
    {
        private readonly ValridexDbContext _db;
        private readonly ISqliteTicketStore _sqlite;
        private readonly ILogger<VidcomImportService> _logger;

        public VidcomImportService(ValridexDbContext db, ISqliteTicketStore sqlite, ILogger<VidcomImportService> logger)
        {
            _db = db;
            _sqlite = sqlite;
            _logger = logger;
        }

        /// <summary>
        /// Routes the rows to every backend the company uses - MySQL, SQLite, or both.
        /// Returns the count written to MySQL when applicable, otherwise the SQLite count.
        /// </summary>
        public async Task<int> ImportAsync(IEnumerable<VidcomData> rows, Company company, CancellationToken ct)
        {
            // Materialized once so both backends receive the same rows without enumerating the
            // source twice.
            var list = rows.ToList();
            int? mySqlCount = null;

            if (company.UsesMySql)
            {
                mySqlCount = await ImportToMySqlAsync(list, ct);
            }

            if (company.UsesSqlite)
            {
                // This check runs after any MySQL write has been saved, so throwing here leaves
                // those rows stored.
                if (string.IsNullOrWhiteSpace(company.SqlitePath))
                    throw new InvalidOperationException(
                        $"الشركة {company.Id} وجهتها SQLite لكن مسار الملف غير محدد");

                var written = await _sqlite.ImportAsync(company.SqlitePath, list, ct);
                // Only takes effect when MySQL was not used. With both backends, the SQLite count
                // is discarded.
                mySqlCount ??= written;
            }

            return mySqlCount ?? 0;
        }

        /// <summary>
        /// Inserts new rows into valridex_data, skipping ticket lines that were already stored.
        /// A line is "already stored" when the same Ticket + Coupon + Status + IssueDate
        /// combination exists. Legitimate duplicates (same ticket, different coupon or
        /// different status) are never filtered out.
        /// </summary>
        private async Task<int> ImportToMySqlAsync(List<VidcomData> rows, CancellationToken ct)
        {
            // Rows without a ticket are dropped for MySQL only. SQLite receives the full list.
            var valid = rows.Where(r => !string.IsNullOrWhiteSpace(r.Ticket)).ToList();
            if (valid.Count == 0) return 0;

            // Load only the tickets present in this batch; the signId filter means this is typically a single account.
            var tickets = valid.Select(r => r.Ticket).Distinct().ToList();
            // The lookup uses the first row's SignId. Parse stamps one signId on every row of a
            // batch.
            var signId = valid[0].SignId;

            var existing = await _db.VidcomData
                .Where(x => x.SignId == signId && tickets.Contains(x.Ticket))
                .Select(x => new { x.Ticket, x.Coupon, x.Status, x.IssueDate })
                .ToListAsync(ct);

            var seen = existing.Select(x => LineKey(x.Ticket, x.Coupon, x.Status, x.IssueDate)).ToHashSet();

            // Skip lines already written from a previous, overlapping import
            var fresh = valid.Where(r => seen.Add(LineKey(r.Ticket, r.Coupon, r.Status, r.IssueDate))).ToList();
            if (fresh.Count == 0)
            {
                _logger.LogInformation("لا توجد تذاكر جديدة للحساب {SignId}", signId);
                return 0;
            }

            // A single save writes the whole batch together.
            await _db.VidcomData.AddRangeAsync(fresh, ct);
            await _db.SaveChangesAsync(ct);

            _logger.LogInformation("تم إدراج {Count} سطر تذكرة جديد للحساب {SignId}", fresh.Count, signId);
            return fresh.Count;
        }

        /// <summary>
        /// Parts are trimmed and uppercased, and a null part becomes empty. A null coupon and an
        /// empty coupon therefore give the same key, e.g. "8340464960||TKT|".
        /// </summary>
        internal static string LineKey(string ticket, string? coupon, string? status, string? issueDate) =>
            string.Join('|', ticket?.Trim(), coupon?.Trim(), status?.Trim(), issueDate?.Trim()).ToUpperInvariant();
    }
}
