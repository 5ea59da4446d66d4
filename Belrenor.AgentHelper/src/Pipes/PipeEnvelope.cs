/*
 * Envelope of a type tag, an optional correlation id and a JSON payload.
 */
using System.Text.Json;

namespace Belrenor.AgentHelper.Pipes;

public sealed class PipeEnvelope
{
    public string Type { get; set; } = string.Empty;
    public string? CorrelationId { get; set; }
    /// <summary>
    /// Stays an Undefined JsonElement until it is assigned.
    /// </summary>
    public JsonElement Payload { get; set; }
}
