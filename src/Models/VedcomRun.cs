/*
 * Maps one VedcomRuns log row. SignId is a string of up to 20 characters, not the int key used
 * elsewhere, so there is no navigation to ValridexSign; only Id, RowCount and InsertedDate are
 * non-nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalviBex.Models;

/// <summary>Log of one report read of one account.</summary>
[Table("VedcomRuns")]
public class VedcomRun
{
    [Key]
    public int Id { get; set; }

    [MaxLength(20)]
    public string? SignId { get; set; }

    public int RowCount { get; set; }
    public int? TotalRow { get; set; }
    public int? RemainingRow { get; set; }
    public DateTime InsertedDate { get; set; }
    public DateTime? InsertedTime { get; set; }
    public string? BaseUrl { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? EndDateCount { get; set; }
}
