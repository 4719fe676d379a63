/*
 * Represents an available client update with a fixed id and no message. The link and the
 * downloading, informed and upgrade flags are filled in after construction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class NewClientUpdateAction : UserAction
{
    private const string FixedId = "new-client-update";
    public string UpdateLink { get; set; }
    public bool IsDownloading { get; set; }
    public bool IsInformed { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }
    public override string Type => "clientNewUpdate";

    public NewClientUpdateAction() : base(FixedId, null, null, null)
    {
    }
}
