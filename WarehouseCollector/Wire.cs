using System.Text.Json;

namespace WarehouseCollector;

public static class Wire
{
    /// <summary>
    /// The one JSON format of the ERP's wire, the outbox files and the settings file: camelCase
    /// names, read without regard to case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
