using RalviBex.Services;

namespace RalviBex.Pages;

/// <summary>
/// Parameter order is the constructor order; swapping same-typed fields still compiles.
/// </summary>
public record DashboardAccountRow(
    int Id, string Company, bool CompanyActive, string Username, string Platform, bool IsActive,
    DateTime? ReadingDate, DateTime? LastSuccessAt, int TotalTickets,
    int TicketsToday, int PendingClientIds, AccountRunInfo? LastRun);

public record DashboardRunRow(
    DateTime At, string Platform, string Account, DateTime? SearchDate, int RowsInReport, int Inserted);
