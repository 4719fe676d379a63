using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// Opens the links of client apps on this system.
/// </summary>
public interface IShortcutHandler
{
    /// <summary>
    /// Raised when a link should be opened by the UI instead.
    /// </summary>
    event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    /// Opens the link; false when this system cannot open it.
    /// </summary>
    bool HandleUrl(string uri);
}
