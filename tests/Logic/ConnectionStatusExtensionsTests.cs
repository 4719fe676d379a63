/*
 * Checks IsConnected, IsLoggedIn and IsDisconnected for every ConnectionStatus value against one
 * table.
 */
using Shared.Client.Logic.Components.Ui;
using Xunit;

namespace Shared.Client.Tests.Logic;

public class ConnectionStatusExtensionsTests
{
    [Fact]
    public void EachStatusIsConnectedLoggedInOrDisconnectedAsTheUiShowsIt()
    {
        var table = new Dictionary<ConnectionStatus, (bool Connected, bool LoggedIn, bool Disconnected)>
        {
            // Connecting counts as logged in though not yet connected, while Idle and
            // Disconnecting count as disconnected and not logged in.
            [ConnectionStatus.Idle] = (false, false, true),
            [ConnectionStatus.Connecting] = (false, true, false),
            [ConnectionStatus.Connected] = (true, true, false),
            [ConnectionStatus.Subscribed] = (true, true, false),
            [ConnectionStatus.Presharedkey] = (true, true, false),
            [ConnectionStatus.Disconnecting] = (false, false, true)
        };

        // The table must cover every enum value, so a new status fails here until it is added.
        Assert.Equal(Enum.GetValues<ConnectionStatus>().Length, table.Count);
        foreach (var (status, expected) in table)
        {
            Assert.Equal(expected, (status.IsConnected(), status.IsLoggedIn(), status.IsDisconnected()));
        }
    }
}
