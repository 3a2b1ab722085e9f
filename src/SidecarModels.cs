/*
 * Defines the JSON message shapes for the sidecar link: one broad client frame and envelopes for a
 * request, a finished suggestion, a streamed text delta, or a provider error. Each envelope
 * carries an integer Id, and its optional TraceId is dropped from serialized output when null
 * rather than written as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Souffleur.Backend;

/// <summary>
/// A frame from the client: start, request, cancel or timing; each type reads only its own fields.
/// </summary>
public record ClientMessage(
    string? Type,
    int? Id,
    string? TraceId,
    bool? Consent,
    string? Playbook,
    SuggestionRequest? Request,
    string? Status,
    ClientTimingStages? Stages
);

public record RequestEnvelope(
    int Id,
    SuggestionRequest Request,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TraceId = null
);

public record ResponseEnvelope(
    int Id,
    Suggestion Suggestion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TraceId = null
);

public record DeltaEnvelope(
    int Id,
    string Delta,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TraceId = null
);

/// <summary>
/// Of these envelopes, only this one carries its own Type string, next to the provider name, an
/// error code and the error text.
/// </summary>
public record ProviderErrorEnvelope(
    string Type,
    int Id,
    string Provider,
    string Code,
    string Error,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TraceId = null
);
