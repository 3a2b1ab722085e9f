/*
 * Holds client-reported stage latencies in milliseconds; every stage is nullable, so a stage left
 * out of the JSON reads as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Souffleur.Backend;

public record ClientTimingStages(
    double? NativeVadToSttFinalMs,
    double? TriggerToDispatchMs,
    double? WindowMinimizationMs,
    double? RetrievalProtectionMs,
    double? DispatchToFirstFrameMs,
    double? DispatchToFinalMs,
    double? TriggerToVisibleMs,
    double? UtteranceEndToVisibleMs,
    double? ClockUncertaintyMs
);

/// <summary>
/// Pairs a status string with one set of stages.
/// </summary>
public record ClientTimingReceipt(
    string Status,
    ClientTimingStages Stages
);
