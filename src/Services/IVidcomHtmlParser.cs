/*
 * Turns report HTML into ticket rows for one sign and currency.
 */
using RalviBex.Models;

namespace RalviBex.Services;

public interface IVidcomHtmlParser
{
    List<VidcomData> Parse(string html, int signId, string currency);
}
