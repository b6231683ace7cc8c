/*
 * An exception that pairs a message and optional inner exception with a failure category,
 * defaulting to Other, plus optional StatusCode and Action set only at creation.
 */
namespace BriroRa.Core;

public enum ServiceFailure { Other, Unauthorized, CouldNotConnect, TimedOut, InvalidResponse }

public sealed class ServiceException(string message, ServiceFailure failure = ServiceFailure.Other, Exception? inner = null)
    : Exception(message, inner) {
    public ServiceFailure Failure { get; } = failure;
    public int? StatusCode { get; init; }
    public string? Action { get; init; }
}
