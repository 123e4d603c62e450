/*
 * Maps a company row and where its tickets go: StorageTarget chooses MySQL, the SQLite file at
 * SqlitePath, or both, and two computed flags turn that choice into yes/no answers.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalviBex.Models;

/// <summary>Where a company's tickets are stored.</summary>
public enum TicketStorage
{
    /// <summary>MySQL alone.</summary>
    MsSql = 0,
    /// <summary>The transfer program's SQLite file alone.</summary>
    Sqlite = 1,
    /// <summary>MySQL and the SQLite file.</summary>
    Both = 2
}

[Table("Companies")]
public class Company
{
    [Key]
    public int Id { get; set; }

    [Required(ErrorMessage = "أدخل اسم الشركة")]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public TicketStorage StorageTarget { get; set; } = TicketStorage.MsSql;

    [MaxLength(500)]
    public string? SqlitePath { get; set; }

    /// <summary>
    /// True for MsSql and Both, false only for Sqlite. It is not stored as a column.
    /// </summary>
    [NotMapped]
    public bool UsesMySql => StorageTarget != TicketStorage.Sqlite;

    /// <summary>
    /// True for Sqlite and Both, false only for MsSql.
    /// </summary>
    [NotMapped]
    public bool UsesSqlite => StorageTarget != TicketStorage.MsSql;

    public ICollection<ValridexSign> Signs { get; set; } = new List<ValridexSign>();
}
