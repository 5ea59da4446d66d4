/*
 * Builds an envelope with a fresh 32-digit hex correlation id and a result serialized into a JSON
 * element, prints the envelope's JSON, then parses it back and prints each field.
 */
using System;
using System.Text.Json;
using Belrenor.AgentHelper.Input;
using Belrenor.AgentHelper.Pipes;

// Sends a LocalInputBlockResult through a PipeEnvelope as JSON and reads it back.
var envelope = new PipeEnvelope
{
    Type = "local-input-block",
    CorrelationId = Guid.NewGuid().ToString("N"),
    Payload = JsonSerializer.SerializeToElement(new LocalInputBlockResult(false, "Input is blocked by policy")),
};

var json = JsonSerializer.Serialize(envelope);
Console.WriteLine(json);

var readBack = JsonSerializer.Deserialize<PipeEnvelope>(json)!;
// The payload is only a JSON element, so the result type must be named again to read it.
var result = readBack.Payload.Deserialize<LocalInputBlockResult>();
Console.WriteLine($"Type: {readBack.Type}");
Console.WriteLine($"CorrelationId: {readBack.CorrelationId}");
Console.WriteLine($"Result: {result}");
