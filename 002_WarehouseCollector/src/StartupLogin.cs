namespace WarehouseCollector;

public sealed class StartupLogin : IDisposable
{
    public string Origin { get; }
    public string Username { get; }
    public string Password { get; private set; }
    private StartupLogin(string origin, string username, string password) { Origin = origin; Username = username; Password = password; }
    /// <summary>
    /// Keeps the credentials out of logs and debugger output.
    /// </summary>
    public override string ToString() => "ERP startup login (private)";

    /// <summary>
    /// Clears the password reference; earlier copies of the string are not erased.
    /// </summary>
    public void Dispose() => Password = "";
}
