using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalviBex.Models;

/// <summary>
/// Shared flag row with the transfer program: IsRunning is this reader, IsButootaRead is the
/// transfer program.
/// </summary>
[Table("reader_status")]
public class ReaderStatus
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int RunningId { get; set; }

    public bool IsRunning { get; set; }
    public bool IsButootaRead { get; set; }
    public DateTime? CheckTime { get; set; }
    public string? ErrorMsg { get; set; }
}
