/*
 * Maps one valridex_data row: the ticket fields as text, five money amounts at three decimals, and
 * the ids and flags that track later steps. IVidcomHtmlParser produces these rows and the import
 * methods write them. SqliteTicketStore.SetClientIdAsync later fills ClientId and sets IsUpdated
 * to 1 on the SQLite copy.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalviBex.Models;

/// <summary>One ticket line of the Valridex sales report.</summary>
[Table("valridex_data")]
public class VidcomData
{
    [Key]
    public int Id { get; set; }

    public int CompId { get; set; }
    /// <summary>
    /// Nullable, with Sign as its navigation. SqliteTicketStore treats rows that share SignId,
    /// Ticket, Coupon, Status and IssueDate as one line and stores such a line only once.
    /// </summary>
    public int? SignId { get; set; }
    [ForeignKey("SignId")]
    public ValridexSign? Sign { get; set; }

    [MaxLength(200)] public string? PaxName { get; set; }
    [MaxLength(20)]  public string? Pnr { get; set; }
    [MaxLength(100)] public string? Route { get; set; }
    [MaxLength(20)]  public string? TktClass { get; set; }
    [MaxLength(50)]  public string? Ticket { get; set; }
    [MaxLength(10)]  public string? Coupon { get; set; }
    [MaxLength(10)]  public string? CarrierId { get; set; }
    /// <summary>
    /// Text, not a date. It keeps the form it arrived in and is part of that duplicate-line key.
    /// </summary>
    [MaxLength(30)]  public string? IssueDate { get; set; }
    [MaxLength(50)]  public string? Flt { get; set; }
    [MaxLength(50)]  public string? FlightDate { get; set; }
    [MaxLength(10)]  public string? Status { get; set; }

    [Column(TypeName = "decimal(18,3)")] public decimal Fare { get; set; }
    [Column(TypeName = "decimal(18,3)")] public decimal TotalTax { get; set; }
    [Column(TypeName = "decimal(18,3)")] public decimal Comm { get; set; }
    [Column(TypeName = "decimal(18,3)")] public decimal Total { get; set; }
    [Column(TypeName = "decimal(18,3)")] public decimal Balance { get; set; }

    [MaxLength(50)] public string? AgentId { get; set; }
    [MaxLength(20)] public string? VendorId { get; set; }
    [MaxLength(10)] public string? Curr { get; set; }
    [MaxLength(50)] public string? ClientId { get; set; }

    public DateTime InsertedDate { get; set; }
    public bool IsTransfered { get; set; }
    public bool IsUpdated { get; set; }
}
