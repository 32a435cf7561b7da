/*
 * Two immutable records describe station jobs, each with a status and an expiry time.
 */
namespace WarehouseCollector;

/// <summary>
/// The trailing nullable members default to null when omitted.
/// </summary>
public sealed record CollectorJob(
    string Id,
    string StationId,
    string StationOwnerId,
    string Scope,
    string BoxNo,
    string Status,
    DateTimeOffset ExpiresAt,
    string? BatchId = null,
    int? BaseRevision = null,
    string? ExpectedReadingId = null,
    decimal? ExpectedGrossKg = null);

/// <summary>
/// Sha256 and Bytes stay null unless supplied.
/// </summary>
public sealed record CameraTestJob(
    string Id,
    string StationId,
    string Status,
    DateTimeOffset ExpiresAt,
    string? Sha256 = null,
    int? Bytes = null);
