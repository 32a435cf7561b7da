using System.Text.Json;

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

    /// <summary>
    /// Reads the one JSON object {"username", "password", optional "origin"} that the parent
    /// writes to standard input, up to its end. A stream that stays open and silent is given up
    /// when ct fires, since a blocking read, run off the caller's thread, does not watch the token.
    /// </summary>
    public static async Task<StartupLogin> Read(Stream stream, string serverOrigin, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        try
        {
            for (int read; ;)
            {
                var reading = Task.Run(() => stream.Read(chunk, 0, chunk.Length));
                await Task.WhenAny(reading, Task.Delay(Timeout.Infinite, ct));
                if (ct.IsCancellationRequested) throw new OperationCanceledException("未能及时读取启动登录信息", ct);
                if ((read = await reading) == 0) break;
                if (buffer.Length + read > 65536) throw new InvalidDataException("启动登录信息过长");
                buffer.Write(chunk, 0, read);
            }
            using var document = JsonDocument.Parse(buffer.ToArray());
            var root = document.RootElement;
            string? Text(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var username = Text("username")?.Trim(); var password = Text("password");
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) throw new InvalidDataException("启动登录信息缺少账号或密码");
            return new StartupLogin(Text("origin") ?? serverOrigin, username!, password!);
        }
        catch (JsonException) { throw new InvalidDataException("启动登录信息不是有效的 JSON"); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer.GetBuffer()); }
    }
}
