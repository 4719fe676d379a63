/*
 * Holds the state of a second-factor prompt: the entered code or FIDO2 pin, push and FIDO2 mode
 * flags, secret, barcode and URL values, and an optional push task. The reported Type is derived
 * from the mode flags. StopTask stops whichever mode is active.
 */
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class OtpAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }
    public string InputType { get; set; }
    public string OriginalMessage { get; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpUrl { get; set; }
    public string RadiusState { get; set; }
    public int Timeout { get; set; }
    public bool IsPush { get; set; }
    public bool IsFido2 { get; set; }
    public bool Fido2PinRequired { get; set; }
    public bool IsRenewal { get; }
    public bool SendPassword { get; set; }
    public PushOtpTask PushTask { get; set; }
    public ErrorMessage ExtraErrorMessage { get; set; }
    public string Fido2Pin { get; set; }
    public string Otp { get; set; }

    /// <summary>
    /// FIDO2 takes precedence over push. IsFido2 with a pin required gives mfaFido2Pin, and IsFido2
    /// without one gives mfaFido2. Otherwise IsPush chooses mfaPush, else mfaCode.
    /// </summary>
    public override string Type
    {
        get
        {

            if (IsFido2)
            {
                return Fido2PinRequired ? "mfaFido2Pin" : "mfaFido2";
            }
            return IsPush ? "mfaPush" : "mfaCode";
        }
    }

    /// <summary>
    /// remedyProperties must be non-null, since its DisplayName is read for the base call. The
    /// action starts marked as initializing, and the constructor message is also kept in
    /// OriginalMessage.
    /// </summary>
    public OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId, bool isRenewal) : base(id, message, remedyProperties.DisplayName, groupId)
    {
        IsRenewal = isRenewal;
        RemedyProperties = remedyProperties;
        OriginalMessage = message;
        Initializing = true;
    }

    public override string ToString()
    {
        return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
    }

    /// <summary>
    /// Also clears the extra error message, so no error from either source remains.
    /// </summary>
    public override void RemoveErrorMessage()
    {
        base.RemoveErrorMessage();
        ExtraErrorMessage = null;
    }

    /// <summary>
    /// Both steps can run: a push task is flagged as cancelled, and a FIDO2 action is additionally
    /// cancelled through the base Cancel.
    /// </summary>
    public void StopTask()
    {
        if (PushTask != null)
        {
            PushTask.Canceled = true;
        }

        if (IsFido2)
        {
            Cancel();
        }
    }
}
