/*
 * Lists companies with their account and ticket counts, and adds new companies from a form post.
 * GET merges two queries: ticket totals grouped by company id, and companies ordered by id with
 * counts of their signs. POST validates the bound company, trims its fields, saves it and
 * redirects, so a refresh does not resubmit.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RalviBex.Data;
using RalviBex.Models;
using System.Linq;

namespace RalviBex.Pages.Companies;

public record CompanyRow(int Id, string Name, bool IsActive, int Accounts, int ActiveAccounts, int Tickets, TicketStorage StorageTarget);

public class IndexModel : PageModel
{
    private readonly ValridexDbContext _db;
    public List<CompanyRow> Companies { get; set; } = new();

    public IndexModel(ValridexDbContext db) { _db = db; }

    /// <summary>The company the form adds; its id is the one import-accounts takes as --comp.</summary>
    [BindProperty]
    public Company NewCompany { get; set; } = new();

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            // An invalid post shows the page again, so the table has to be rebuilt first.
            await OnGetAsync();
            return Page();
        }

        NewCompany.Name = NewCompany.Name.Trim();
        // A blank or whitespace-only path is stored as null rather than as empty text.
        NewCompany.SqlitePath = string.IsNullOrWhiteSpace(NewCompany.SqlitePath) ? null : NewCompany.SqlitePath.Trim();
        _db.Companies.Add(NewCompany);
        await _db.SaveChangesAsync();
        // The message is built after saving, so it can include the id that was generated for the
        // new company.
        TempData["SuccessMessage"] = $"تمت إضافة الشركة {NewCompany.Name} برقم {NewCompany.Id}.";
        return RedirectToPage();
    }

    public async Task OnGetAsync()
    {
        var tickets = await _db.VidcomData
            .GroupBy(x => x.CompId)
            .Select(g => new { CompId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CompId, x => x.Count);

        var companies = await _db.Companies
            .OrderBy(c => c.Id)
            .Select(c => new {
                c.Id, c.Name, c.IsActive, c.StorageTarget,
                Accounts = c.Signs.Count,
                Active = c.Signs.Count(s => s.IsActive)
            }).ToListAsync();

        Companies = companies.Select(c => new CompanyRow(
            c.Id, c.Name, c.IsActive,
            c.Accounts,
            c.Active,
            tickets.GetValueOrDefault(c.Id),
            c.StorageTarget)).ToList();
    }
}
