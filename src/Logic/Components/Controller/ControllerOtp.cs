using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isGlobal)
    {
        var message = DisplayMessages.InvalidOtp;
        // If it's pre-evaluated, it will not show additional device errors.
        if (isGlobal == false)
        {
            message = DisplayMessages.InternalError;
        }
        // In case of push, it is an additional authentication.
        else if (isPush || isFIDO2)
        {
            message = DisplayMessages.AdditionalAuthenticationFailed;
        }

        return message;
    }
}
