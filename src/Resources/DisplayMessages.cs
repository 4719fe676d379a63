/*
 * Each property looks up its own name as a key through I18NHelper.Localize on every read. A text
 * therefore follows whatever language is set at that moment, and nothing is cached. A key missing
 * from the resources comes back as the property name itself, so a gap shows up as an identifier
 * rather than as null.
 */
namespace Shared.Client.Resources;

/// <summary>
/// Texts shown to the user, in the language I18NHelper was set to.
/// </summary>
public static class DisplayMessages
{
    /// <summary>
    /// A new text needs both a property here and a resource entry of the same name. nameof keeps
    /// the key in step with a property rename, but the resource entry must then be renamed as well,
    /// or the old name's text is lost.
    /// </summary>
    public static string AdditionalAuthenticationFailed => I18NHelper.Localize(nameof(AdditionalAuthenticationFailed));
    public static string ApiIncompatibleError => I18NHelper.Localize(nameof(ApiIncompatibleError));
    public static string AuthenticationFailed => I18NHelper.Localize(nameof(AuthenticationFailed));
    public static string CertificateFailed => I18NHelper.Localize(nameof(CertificateFailed));
    public static string ClientUpdateFailed => I18NHelper.Localize(nameof(ClientUpdateFailed));
    public static string ControllerConnectionError => I18NHelper.Localize(nameof(ControllerConnectionError));
    public static string InternalError => I18NHelper.Localize(nameof(InternalError));
    public static string InvalidCertificateError => I18NHelper.Localize(nameof(InvalidCertificateError));
    public static string InvalidClaimsToken => I18NHelper.Localize(nameof(InvalidClaimsToken));
    public static string InvalidIdentityProvider => I18NHelper.Localize(nameof(InvalidIdentityProvider));
    public static string InvalidOtp => I18NHelper.Localize(nameof(InvalidOtp));
    public static string InvalidPassword => I18NHelper.Localize(nameof(InvalidPassword));
    public static string InvalidProfileLink => I18NHelper.Localize(nameof(InvalidProfileLink));
    public static string LicenseError => I18NHelper.Localize(nameof(LicenseError));
    public static string LoginFailed => I18NHelper.Localize(nameof(LoginFailed));
    public static string NoEntitlementToken => I18NHelper.Localize(nameof(NoEntitlementToken));
    public static string NotAController => I18NHelper.Localize(nameof(NotAController));
    public static string OnBoardingFailedError => I18NHelper.Localize(nameof(OnBoardingFailedError));
    public static string PleaseContactYourAdministrator => I18NHelper.Localize(nameof(PleaseContactYourAdministrator));
    public static string SamlFailed => I18NHelper.Localize(nameof(SamlFailed));
    public static string TokenRevoked => I18NHelper.Localize(nameof(TokenRevoked));
    public static string WrongPin => I18NHelper.Localize(nameof(WrongPin));
}
