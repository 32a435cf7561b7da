/*
 * Immutable records for warehouse batches and their cargo items, operators, scale readings and
 * merchants, with display text for batches and merchants.
 */
namespace WarehouseCollector;

public sealed record CargoItem(string BoxNo, string Name);

public sealed record Batch(
    string Id,
    string Code,
    string? EntryNo,
    string Warehouse,
    string UnloadLocation,
    string Location,
    string Status,
    int Revision,
    int Pieces,
    decimal? GrossKg,
    CargoItem[] Items,
    CollectorJob[]? CollectionJobs = null)
{
    /// <summary>
    /// Uses EntryNo, or Code when EntryNo is null, and lists at most two distinct item names in
    /// item order. For example, items named A, A, B, C give "A / B", and an empty Items array
    /// leaves the tail blank.
    /// </summary>
    public override string ToString()
        => $"{EntryNo ?? Code} · {Warehouse} · {Pieces} 箱 · {string.Join(" / ", Items.Select(i => i.Name).Distinct().Take(2))}";
}

public sealed record Operator(string Id, string Username, string DisplayName, bool MustChangePassword);

public sealed record ScaleTelemetry(
    string ReadingId,
    string Protocol,
    string Raw,
    DateTimeOffset ObservedAt,
    bool Ready);

/// <summary>
/// A merchant project from the ERP; the project list shows it by its name.
/// </summary>
public sealed record Merchant(string Id, string Name)
{
    public override string ToString() => Name;
}
