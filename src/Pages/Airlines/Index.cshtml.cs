/*
 * Builds a listing page that loads every company by id, plus accounts with their company,
 * optionally narrowed to one company id taken from the request.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RalviBex.Data;
using RalviBex.Models;

namespace RalviBex.Pages.Airlines;

public class IndexModel : PageModel
{
    private readonly ValridexDbContext _db;
    public List<ValridexSign> Accounts { get; set; } = [];
    public List<Company> Companies { get; set; } = [];

    public IndexModel(ValridexDbContext db) => _db = db;

    /// <summary>
    /// SupportsGet lets a GET request fill this; when absent it stays null.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? CompId { get; set; }

    public async Task OnGetAsync()
    {
        Companies = await _db.Companies.OrderBy(c => c.Id).ToListAsync();
        // A null CompId disables the filter and returns all accounts.
        Accounts = await _db.ValridexSigns
            .Include(a => a.Company)
            .Where(a => CompId == null || a.CompId == CompId)
            .OrderBy(a => a.CompId).ThenBy(a => a.Username)
            .ToListAsync();
    }
}
