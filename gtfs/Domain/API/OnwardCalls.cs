namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// The calls of a vehicle after its current one.
/// </summary>
public class OnwardCalls(List<OnwardCall> onwardCalls)
{
    public List<OnwardCall> OnwardCall { get; set; } = onwardCalls;
}
