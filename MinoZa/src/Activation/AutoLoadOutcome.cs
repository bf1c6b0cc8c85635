/*
 * Holds the auto-load fields that InstallOutcome.Parse validates and Message reads.
 */
#nullable enable
namespace MinoZa.Activation;

internal sealed record AutoLoadOutcome(bool Requested, string State, string Kind, string Reason);
