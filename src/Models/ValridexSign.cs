using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace RalviBex.Models;

[Table("ValridexSigns")]
public class ValridexSign
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Starting at 1 means the default 0 fails validation until a company is chosen.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "اختر الشركة")]
    public int     CompId { get; set; }
    [ForeignKey("CompId")]
    [ValidateNever]
    public Company? Company { get; set; }

    [Required]
    [MaxLength(100)]
    public string  Username          { get; set; } = string.Empty;

    /// <summary>
    /// Model validation skips this, but EF still maps it as a required column of at most 500
    /// characters.
    /// </summary>
    [Required]
    [MaxLength(500)]
    [ValidateNever]
    public string  PasswordEncrypted { get; set; } = string.Empty;

    [Required]
    [MaxLength(300)]
    public string  LoginUrl          { get; set; } = string.Empty; // Vidcom platform login URL

    public bool    IsActive          { get; set; } = true;

    public DateTime? LastInsertedDate { get; set; } // last successful insert timestamp
    public DateTime? StartDate { get; set; } // Start date from when we needed first and on

    public DateTime? SearchCursorDate { get; set; } // Where we need to start to check if we have tickets which is not uploaded

    public bool NoFile { get; set; } = false;
    public bool NoneAir { get; set; } = false;

    [MaxLength(20)]
    public string? VendorFT { get; set; }
    
    [MaxLength(10)]
    public string Currency { get; set; } = "LYD";  // عملة السقف والتسجيل في Vidcom

    /// <summary>
    /// اسم السيستم — محسوب من الـ LoginUrl، من غير ما يتخزن في DB.
    /// مثال: https://portal.airline.example/VARS/Members/Agent/login → "Portal"
    /// </summary>
    [NotMapped]
    public string Platform => PlatformFromUrl(LoginUrl);

    public static string PlatformFromUrl(string? loginUrl)
    {
        // Blank or relative URLs return "—" instead of throwing.
        if (string.IsNullOrWhiteSpace(loginUrl) ||
            !Uri.TryCreate(loginUrl.Trim(), UriKind.Absolute, out var uri))
            return "—";

        // أفضل حالة: الـ segment قبل /VARS
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var varsIdx  = Array.FindIndex(segments, s => s.Equals("VARS", StringComparison.OrdinalIgnoreCase));
        // The check is "> 0", not ">= 0": a path that begins with VARS has no segment before it,
        // so it uses the host, as in the example above. For "/Abc/VARS/login" this returns "Abc"
        // unchanged.
        if (varsIdx > 0)
            return segments[varsIdx - 1];

        // Fallback: subdomain الأول (باستثناء www و booking و customer)
        var sub = uri.Host.Split('.')
                     .FirstOrDefault(l => l != "www" && l != "booking" && l != "customer" && l.Length > 0)
                  ?? uri.Host;
        // Only the first character is uppercased; for host "portal.x.example" this gives "Portal".
        return char.ToUpperInvariant(sub[0]) + sub[1..];
    }

    public ICollection<NoneAirAgent> NoneAirAgents { get; set; } = new List<NoneAirAgent>();
    public ICollection<VidcomData> Tickets { get; set; } = new List<VidcomData>();
}
