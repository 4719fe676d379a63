using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The tokens of a session and how valid they are; a Gateway's refusal of a token asks here
    /// for a new one.
    /// </summary>
    public interface ITokenProvider
    {
        event Action<AuthenticationData> OnClaimsTokenUpdated;
        event Action<AuthorizationData> OnEntitlementTokensUpdated;
        event Action OnClaimsTokenExpired;

        AuthenticationData AuthenticationData { get; set; }
        AuthorizationData AuthorizationData { get; set; }
        ClaimsToken ClaimsToken { get; set; }
        TokenValidity ClaimsTokenValidity { get; set; }
        TokenValidity EntitlementTokensValidity { get; set; }

        /// <summary>
        /// Set when the claims token must be fetched again as it is, re-signed by the Controller.
        /// </summary>
        bool ClaimsTokenRefreshRequested { get; set; }

        EntitlementToken? GetEntitlementToken(string siteId);

        /// <summary>
        /// Asks for the claims token to be refreshed when tokenId is the current one.
        /// </summary>
        bool RefreshClaimsToken(string tokenId);

        /// <summary>
        /// Marks the token tokenId as expiring in timeLeft seconds, or expired; false when no
        /// current token has that id.
        /// </summary>
        bool UpdateTokenId(string tokenId, int timeLeft);

        /// <summary>
        /// Marks tokens whose expiration time is near or past as expiring or expired.
        /// </summary>
        void CheckExpiration(DateTime now);

        void CleanUp();
    }
}
