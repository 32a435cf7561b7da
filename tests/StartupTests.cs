/*
 * Tests startup input. StartupLogin.Read parses a JSON login from a stream, trims the username and
 * falls back to the configured origin. It raises InvalidDataException when the login is incomplete
 * or not a JSON object. AddressPolicy reduces ERP and camera addresses to their root or throws
 * ArgumentException.
 */
using System.Text;

namespace WarehouseCollector.Tests;

public class StartupTests
{
    static MemoryStream Input(string json) => new(Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task ReadsTheLoginAndTakesTheConfiguredOriginWhenNoneIsNamed()
    {
        using var login = await StartupLogin.Read(Input("""{"username":" op ","password":"pw"}"""), "https://erp.test", CancellationToken.None);
        // " op " comes back as "op", and with no origin field the configured origin is used.
        Assert.Equal(("https://erp.test", "op", "pw"), (login.Origin, login.Username, login.Password));
        using var other = await StartupLogin.Read(Input("""{"username":"op","password":"pw","origin":"https://other.test"}"""), "https://erp.test", CancellationToken.None);
        Assert.Equal("https://other.test", other.Origin);
    }

    [Theory]
    [InlineData("""{"username":"op","password":""}""")]
    [InlineData("""{"username":"","password":"pw"}""")]
    [InlineData("""["op","pw"]""")]
    [InlineData("not json")]
    public async Task RefusesAnIncompleteLogin(string json)
        => await Assert.ThrowsAsync<InvalidDataException>(() => StartupLogin.Read(Input(json), "https://erp.test", CancellationToken.None));

    [Fact]
    public async Task GivesUpOnASilentStandardInput()
    {
        using var silent = new SilentStream();
        // SilentStream blocks until disposed, so this 300 ms token is what must end the read, or
        // the test would hang.
        using var bound = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => StartupLogin.Read(silent, "https://erp.test", bound.Token));
    }

    [Fact]
    public void ErpAddressIsHttpsAndReducedToItsRoot()
    {
        // Host case, the default port 443, the path and the query are all dropped, so both forms
        // compare equal.
        Assert.Equal(AddressPolicy.Erp("https://ERP.test:443/a/b?c"), AddressPolicy.Erp("https://erp.test"));
        Assert.Equal("https://erp.test:8443/", AddressPolicy.Erp("https://erp.test:8443/x").ToString());
        // Passing true still refuses plain http for an ordinary host, yet it admits loopback http
        // below, which is refused without it.
        Assert.Throws<ArgumentException>(() => AddressPolicy.Erp("http://erp.test", true));
        Assert.Throws<ArgumentException>(() => AddressPolicy.Erp("http://127.0.0.1:5000"));
        Assert.Equal("http://127.0.0.1:5000/", AddressPolicy.Erp("http://127.0.0.1:5000", true).ToString());
        Assert.Throws<ArgumentException>(() => AddressPolicy.Erp("erp.test"));
    }

    [Fact]
    public void CameraAddressIsAbsoluteHttpWithoutUserInfo()
    {
        // The path is dropped, leaving only the scheme, host and root.
        Assert.Equal("http://192.168.1.64/", AddressPolicy.Camera("http://192.168.1.64/ISAPI").ToString());
        // Embedded user info is refused, not stripped.
        Assert.Throws<ArgumentException>(() => AddressPolicy.Camera("http://admin:pw@192.168.1.64"));
        Assert.Throws<ArgumentException>(() => AddressPolicy.Camera("rtsp://192.168.1.64"));
        Assert.Throws<ArgumentException>(() => AddressPolicy.Camera(""));
    }
}
