/*
 * Pairs an Ok flag with an optional Reason, which defaults to null.
 */
namespace Belrenor.AgentHelper.Input;

public readonly record struct LocalInputBlockResult(bool Ok, string? Reason = null);
