using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using RalviBex.Models;

namespace RalviBex.Data;

public class ValridexDbContext : DbContext
{
    public ValridexDbContext(DbContextOptions<ValridexDbContext> options) : base(options)
    {
    }

    public DbSet<Company> Companies => Set<Company>();
    public DbSet<ValridexSign> ValridexSigns => Set<ValridexSign>();
    public DbSet<NoneAirAgent> NoneAirAgents => Set<NoneAirAgent>();
    public DbSet<VidcomData> VidcomData => Set<VidcomData>();
    public DbSet<VedcomRun> VedcomRuns => Set<VedcomRun>();
    public DbSet<ReaderStatus> ReaderStatuses => Set<ReaderStatus>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.AddInterceptors(MigrationLockInterceptor.Instance);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ValridexSign>()
            .HasOne(s => s.Company).WithMany(c => c.Signs).HasForeignKey(s => s.CompId);
        modelBuilder.Entity<NoneAirAgent>()
            .HasOne(a => a.Sign).WithMany(s => s.NoneAirAgents).HasForeignKey(a => a.SignId);
        modelBuilder.Entity<VidcomData>()
            .HasOne(d => d.Sign).WithMany(s => s.Tickets).HasForeignKey(d => d.SignId);
        modelBuilder.Entity<VidcomData>().HasIndex(d => new { d.SignId, d.Ticket });
        modelBuilder.Entity<VidcomData>().HasIndex(d => d.CompId);
    }

    /// <summary>
    /// MySql.EntityFrameworkCore locks migrations with GET_LOCK(name, -1). MariaDB rejects the -1
    /// timeout (NULL) and returns an INT where the provider reads a BIGINT, so that one statement
    /// is sent with a long positive timeout and a BIGINT result; MySQL answers it the same way.
    /// </summary>
    private sealed class MigrationLockInterceptor : DbCommandInterceptor
    {
        public static readonly MigrationLockInterceptor Instance = new();

        private const string LockSql = "GET_LOCK('__EFMigrationsLock',-1)";
        private const string PortableLockSql = "(GET_LOCK('__EFMigrationsLock',31536000) + 0*9223372036854775807)";

        // Called once the command's text is set, before any execute path (reader or scalar, sync or async).
        public override DbCommand CommandInitialized(CommandEndEventData eventData, DbCommand result)
        {
            if (result.CommandText.Contains(LockSql, StringComparison.Ordinal))
                result.CommandText = result.CommandText.Replace(LockSql, PortableLockSql, StringComparison.Ordinal);
            return result;
        }
    }
}
