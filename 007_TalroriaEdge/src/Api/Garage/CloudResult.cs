/*
 * Carries the outcome of an approval-cloud call as a failure kind plus an optional code and
 * message, with Ok true only when Failure is None. The generic subclass adds a Value for calls
 * that return data.
 */
namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The outcome of a call to the approval cloud: success, or a transient or permanent failure.
/// </summary>
public class CloudResult
{
    public CloudFailure Failure { get; init; }
    public string? Code { get; init; }
    public string? Message { get; init; }

    public bool Ok => Failure == CloudFailure.None;

    public static CloudResult Success() => new();

    public static CloudResult Transient(string message, string? code = null)
        => new() { Failure = CloudFailure.Transient, Message = message, Code = code };

    public static CloudResult Permanent(string message, string? code = null)
        => new() { Failure = CloudFailure.Permanent, Message = message, Code = code };
}

public sealed class CloudResult<T> : CloudResult
{
    public T? Value { get; init; }

    public static CloudResult<T> Success(T value) => new() { Value = value };

    /// <summary>
    /// Copies the failure fields so that a failed untyped call can be returned from a typed method;
    /// Value stays at its default.
    /// </summary>
    public static CloudResult<T> From(CloudResult failed)
        => new() { Failure = failed.Failure, Code = failed.Code, Message = failed.Message };

    /// <summary>
    /// The new modifier hides the base factories, so calls through CloudResult&lt;T&gt; return the
    /// typed result.
    /// </summary>
    public static new CloudResult<T> Transient(string message, string? code = null)
        => new() { Failure = CloudFailure.Transient, Message = message, Code = code };

    public static new CloudResult<T> Permanent(string message, string? code = null)
        => new() { Failure = CloudFailure.Permanent, Message = message, Code = code };
}
