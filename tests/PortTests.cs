/*
 * Checks PortHelper against real listeners: a port counts as taken while a listener holds it and
 * as free again after Stop, and GetAvaliablePort returns a free port from 1024 to 65534.
 */
using System.Net;
using System.Net.Sockets;
using Port;
using Xunit;

public class PortTests
{
    [Fact]
    public void IsAvaliableIsFalseWhileAListenerHoldsThePort()
    {
        var helper = new PortHelper();
        // Port 0 lets the system choose a free port, which is read back below.
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.False(helper.IsAvaliable(port));
        listener.Stop();
        Assert.True(helper.IsAvaliable(port));
    }

    [Fact]
    public void GetAvaliablePortGivesAFreePortFrom1024To65534()
    {
        var helper = new PortHelper();
        int port = helper.GetAvaliablePort();
        Assert.InRange(port, 1024, 65534);
        Assert.True(helper.IsAvaliable(port));
    }
}
