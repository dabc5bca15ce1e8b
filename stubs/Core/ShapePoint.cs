// Stand-in for the maker's shared framework (Prireto.Common.Core): a point of a trip shape.
namespace Prireto.Common.Core;

/// <summary>
/// A shape point in degrees; Distance is the distance travelled along the shape, when known.
/// </summary>
public record ShapePoint(double Latitude, double Longitude, double? Distance = null);
