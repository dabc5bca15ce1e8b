// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Domain): a numbered coordinate.
namespace Prireto.Common.DataAccess.Domain;

/// <summary>
/// A point of a decoded line; Sequence is its position in the line.
/// </summary>
public class MTGeoCoordinate
{
    public int Sequence { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }
}
