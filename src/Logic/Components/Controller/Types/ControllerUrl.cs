using Shared.Client.Links;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// This should contain all the login details from the URL.
/// Certificate and provider tokens should be all consumed as much as possible at once.
/// </summary>
public class ControllerUrl
{
    public readonly Uri Url;
    public SpaConfig? Spa { get; set; }

    public ControllerUrl(Uri url, SpaConfig? spa = null)
    {
        Url = url;
        Spa = spa;
    }

    /// <summary>
    /// Returns the full URL in string.
    /// </summary>
    public override string ToString()
    {
        return Url.ToString();
    }

    /// <summary>
    /// Uses a stable hash of the URL string only; Spa is left out, so equal objects still get equal
    /// hashes.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked {
            return Url != null ? Url.ToString().GetStableHashCode() : 0;
        }
    }

    public bool Equals(ControllerUrl? other)
    {
        if (other == null)
        {
            return false;
        }

        // ReSharper disable once SuspiciousTypeConversion.Global
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Two instances are equal only when both the URL and the Spa config are equal.
        return object.Equals(Url, other.Url) && object.Equals(Spa, other.Spa);
    }
}
