// Data of the Valridex agent portal stand-in: users, issued tickets and PNR contact lines, read
// from a JSON file (portal-data.json by default).
using System.Text.Json;

namespace RalviBex.Stubs;

public record PortalUser(string UserName, string Password);

public record PortalTicket(
    string User, DateTime Issued, string Passenger, string Pnr, string Route, string Class, string Ticket,
    string Flight, string FlightDate, string Status, decimal Fare, decimal Tax, decimal Comm, decimal Net,
    string AgentId, decimal Balance);

public record PortalData(List<PortalUser> Users, List<PortalTicket> Tickets, Dictionary<string, List<string>> Pnrs)
{
    public static PortalData Load(string path) =>
        JsonSerializer.Deserialize<PortalData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("Empty portal data file: " + path);
}
