namespace WarehouseCollector;

public static class AddressPolicy
{
    /// <summary>
    /// The ERP's root (scheme, host, port and "/"), so relative API paths resolve and two
    /// spellings of one origin compare equal. Only https is accepted; plain http only for a
    /// loopback host when allowTestLoopback is set.
    /// </summary>
    public static Uri Erp(string origin, bool allowTestLoopback = false)
    {
        if (!Uri.TryCreate(origin?.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Host.Length == 0
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && allowTestLoopback && uri.IsLoopback))
        {
            throw new ArgumentException("ERP 网站须为 https:// 开头的网址，例如 https://erp.example.com");
        }
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    /// <summary>
    /// The camera's base address: an absolute http or https address without user info.
    /// </summary>
    public static Uri Camera(string address)
    {
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Host.Length == 0
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("摄像头地址须为 http:// 或 https:// 开头的局域网地址，不含账号密码，例如 http://192.168.1.64");
        }
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }
}
