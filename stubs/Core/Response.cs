// Stand-in for the maker's shared framework (Prireto.Common.Core): service result wrapper.
namespace Prireto.Common.Core;

/// <summary>
/// Outcome of a service call: a value, a success flag and a message. The caller argument names
/// the operation for the call site only and is not kept.
/// </summary>
public class Response<T>
{
    public T? Value { get; init; }

    public bool IsSuccess { get; init; }

    public string Message { get; init; } = "";

    public static Response<T> Success(T value, string message = "", string caller = "") =>
        new() { Value = value, IsSuccess = true, Message = message };

    public static Response<T> Error(string message, string caller = "") =>
        new() { IsSuccess = false, Message = message };

    public static Response<T> Error(T value, string message, string caller = "") =>
        new() { Value = value, IsSuccess = false, Message = message };
}
