// Stand-in for the maker's shared framework (Prireto.Common.Core.Extensions): number helpers.
namespace Prireto.Common.Core.Extensions;

public static class DoubleExtensions
{
    /// <summary>
    /// A random number from minimum (inclusive) to maximum (exclusive).
    /// </summary>
    public static double GetRandomNumber(double minimum, double maximum) =>
        minimum + Random.Shared.NextDouble() * (maximum - minimum);
}
