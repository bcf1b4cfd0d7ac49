/*
 * A full server record whose display name leads with the city.
 */
namespace RenleBex.Core;

public sealed record VpnServer(
    string Id,
    string Name,
    string CountryCode,
    string City,
    bool Available,
    int AutomaticRank)
{
    /// <summary>
    /// A blank or whitespace City falls back to Name alone. City "Oslo" with Name "Main" gives
    /// "Oslo, Main".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(City) ? Name : $"{City}, {Name}";
}
