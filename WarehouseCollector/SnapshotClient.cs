/*
 * Fetches one JPEG snapshot from a network camera over HTTP. The constructor takes its base URI
 * from AddressPolicy.Camera, checks the relative snapshot path and builds one HttpClient with
 * Digest credentials, plus Basic on https, no redirects and no proxy. Capture sends a GET and maps
 * failures to exceptions, raising SnapshotUnsupportedException when the camera reports the
 * endpoint as missing or unsupported. It returns the body only when it is labelled image/jpeg,
 * stays within 10 MiB and has JPEG start and end markers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Linq;

namespace WarehouseCollector;

public interface ICameraSnapshotClient : IDisposable
{
    Task<byte[]> Capture(CancellationToken ct = default);
}

public sealed class SnapshotClient : ICameraSnapshotClient
{
    private readonly HttpClient client;
    private readonly string snapshotPath;

    public SnapshotClient(string address, string username, string password, string snapshotPath = "/ISAPI/Streaming/channels/1/picture", HttpMessageHandler? handler = null)
    {
        var baseUri = AddressPolicy.Camera(address);
        // The path must begin with exactly one slash, because "//host" would resolve to another
        // host, and may not hold a backslash or fragment or exceed 300 characters.
        if (!snapshotPath.StartsWith('/') || snapshotPath.StartsWith("//") || snapshotPath.Contains('\\') || snapshotPath.Contains('#') || snapshotPath.Length > 300)
        {
            throw new ArgumentException("抓拍路径须为摄像头内的相对路径");
        }
        this.snapshotPath = snapshotPath;
        // Basic sends the password merely base64-encoded, so it is offered only over https.
        var credentials = new CredentialCache { { baseUri, "Digest", new NetworkCredential(username, password) } };
        if (baseUri.Scheme == "https")
        {
            credentials.Add(baseUri, "Basic", new NetworkCredential(username, password));
        }
        // A supplied handler is used as given; the default one sends credentials only after a
        // challenge and never follows redirects.
        handler ??= new HttpClientHandler
        {
            Credentials = credentials,
            PreAuthenticate = false,
            AllowAutoRedirect = false,
            UseProxy = false,
        };
        client = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(8),
        };
        // No-cache and no-store ask for a fresh image rather than a stored copy.
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    public async Task<byte[]> Capture(CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // HttpClient.Timeout stops at the headers under ResponseHeadersRead, so this second
        // 8-second deadline also covers reading the body.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        ct = deadline.Token;
        using var response = await client.GetAsync(snapshotPath, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new IOException("摄像头认证失败，请核对本机保存的账号和密码");
        }
        if (!response.IsSuccessStatusCode)
        {
            string subStatus = "";
            using (var errorStream = await response.Content.ReadAsStreamAsync(ct))
            {
                // One byte beyond 8192 lets a longer error body be detected and left unparsed.
                var errorBytes = new byte[8193];
                int used = 0, read;
                while (used < errorBytes.Length && (read = await errorStream.ReadAsync(errorBytes.AsMemory(used), ct)) > 0)
                {
                    used += read;
                }
                if (used <= 8192)
                {
                    try
                    {
                        // DTDs are refused, nothing external is resolved and the document is
                        // capped at 8192 characters.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 };
                        using var errorMemory = new MemoryStream(errorBytes, 0, used);
                        using var reader = XmlReader.Create(errorMemory, settings);
                        // Takes the first subStatusCode element in any namespace; malformed XML
                        // leaves subStatus empty.
                        subStatus = XDocument.Load(reader).Descendants().FirstOrDefault(e => e.Name.LocalName == "subStatusCode")?.Value ?? "";
                    }
                    catch (XmlException)
                    {
                    }
                }
                // 404, 405 and 501 always mean unsupported; 400 and 403 do only with substatus
                // notSupport or badParameters.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    || (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden && subStatus is "notSupport" or "badParameters"))
                {
                    throw new SnapshotUnsupportedException();
                }
            }
            // A 403 with any other substatus is read as missing permission; other failures reach
            // the generic error below.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new IOException("摄像头拒绝抓拍，请核对账号权限");
            }
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new IOException($"摄像头返回 {(int)response.StatusCode}，请在设备设置中核对 ISAPI 抓拍路径");
        }
        // A missing content type fails here as well.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("摄像头未返回 JPEG 图片，请核对抓拍接口");
        }
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[8192]; int chunk;
        while ((chunk = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Checked before each write, so the buffer never grows past 10,485,760 bytes.
            if (memory.Length + chunk > 10_485_760) throw new InvalidDataException("抓拍图片超过10MB");
            memory.Write(buffer, 0, chunk);
        }
        var bytes = memory.ToArray();
        // Requires the FF D8 FF start and FF D9 end markers, which rejects a truncated transfer.
        if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8 || bytes[2] != 0xff || bytes[^2] != 0xff || bytes[^1] != 0xd9)
        {
            throw new InvalidDataException("抓拍图片不完整，请重试");
        }
        return bytes;
    }

    public void Dispose() => client.Dispose();
}

/// <summary>
/// The camera answered that it has no HTTP snapshot endpoint.
/// </summary>
public sealed class SnapshotUnsupportedException() : IOException("摄像头不支持 HTTP 图片接口，请改用 RTSP 抓拍");
