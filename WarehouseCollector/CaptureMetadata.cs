/*
 * An immutable record carrying one capture's identifiers, gross value, raw text and timestamps.
 */
namespace WarehouseCollector;

/// <summary>
/// RemoteJobId and ReadingId default to empty strings when omitted.
/// </summary>
public sealed record CaptureMetadata(
    string CaptureId,
    string ProjectId,
    string BatchId,
    string OperatorId,
    string StationId,
    string StationName,
    string Scope,
    string BoxNo,
    int BaseRevision,
    decimal GrossKg,
    string Protocol,
    string Raw,
    DateTimeOffset CapturedAt,
    DateTimeOffset ObservedAt,
    string RemoteJobId = "",
    string ReadingId = "");
