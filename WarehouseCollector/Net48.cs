using System.Diagnostics;

namespace WarehouseCollector;

/// <summary>
/// What the net48 build lacks of the newer .NET that the files are written against.
/// </summary>
static class Net48
{
    static readonly ToolTip hints = new();

    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, as Environment.TickCount64.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(TextBox box)
    {
        /// <summary>net48's TextBox has no placeholder: the hint shows as the box's tooltip.</summary>
        public string PlaceholderText { get => hints.GetToolTip(box); set => hints.SetToolTip(box, value); }
    }
}

/// <summary>
/// The start-up settings that newer .NET generates for a Windows Forms program.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
