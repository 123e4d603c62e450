/*
 * Maps a NoneAirAgents row: an agent ID of up to 50 characters that belongs to one ValridexSign
 * through SignId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalviBex.Models;

/// <summary>An issuing agent whose tickets a NoneAir account keeps.</summary>
[Table("NoneAirAgents")]
public class NoneAirAgent
{
    [Key]
    public int Id { get; set; }

    public int SignId { get; set; }
    /// <summary>
    /// Ties the Sign navigation to SignId, the same one-sign-to-many-agents link that
    /// ValridexDbContext configures.
    /// </summary>
    [ForeignKey("SignId")]
    public ValridexSign? Sign { get; set; }

    [Required]
    [MaxLength(50)]
    public string AgentId { get; set; } = string.Empty;
}
