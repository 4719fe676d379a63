/*
 * Stores a session's authentication data, its claims token and its entitlement tokens, and tracks
 * how valid each kind is. Setting AuthenticationData or ClaimsToken goes through SetClaimsToken,
 * which keeps the token, its validity and OnClaimsTokenUpdated in step. Validity moves to Expiring
 * or Expired in two ways: UpdateTokenId when a token id arrives with its time left, and
 * CheckExpiration against the clock. OnClaimsTokenExpired fires on each move into Expired. CleanUp
 * resets everything without raising any event.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the tokens of a session. A new claims token or new entitlement tokens make their
    /// validity Valid before the update events are raised.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        /// <summary>
        /// A token with 60 seconds or less left counts as Expiring in ValidityAt.
        /// </summary>
        private const int ExpiringSeconds = 60;

        private AuthenticationData _authenticationData;
        private AuthorizationData _authorizationData;
        private ClaimsToken _claimsToken;
        /// <summary>
        /// Only this initializer and CleanUp write the field directly; every other write goes
        /// through the ClaimsTokenValidity setter so that the expiry event can fire.
        /// </summary>
        private TokenValidity _claimsTokenValidity = TokenValidity.Missing;

        public event Action<AuthenticationData> OnClaimsTokenUpdated;
        public event Action<AuthorizationData> OnEntitlementTokensUpdated;
        public event Action OnClaimsTokenExpired;

        public AuthenticationData AuthenticationData
        {
            get => _authenticationData;
            set
            {
                _authenticationData = value;
                // Null data, or data without a claims token, clears the token, sets its validity
                // to Missing and raises OnClaimsTokenUpdated with null.
                SetClaimsToken(value?.ClaimsToken);
            }
        }

        public ClaimsToken ClaimsToken
        {
            get => _claimsToken;
            set
            {
                // A null value leaves the stored authentication data, with its old token, as it
                // is. Without stored authentication data, SetClaimsToken builds a minimal one just
                // for the event.
                if (value != null && _authenticationData != null)
                {
                    _authenticationData = _authenticationData.WithClaimsToken(value);
                }

                SetClaimsToken(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get => _authorizationData;
            set
            {
                _authorizationData = value;
                // Validity is set before the event, so handlers see Valid. Null gives Missing and
                // raises nothing.
                EntitlementTokensValidity = value == null ? TokenValidity.Missing : TokenValidity.Valid;
                if (value != null)
                {
                    OnEntitlementTokensUpdated?.Invoke(value);
                }
            }
        }

        public TokenValidity ClaimsTokenValidity
        {
            get => _claimsTokenValidity;
            set
            {
                // This is computed before the store, so the event fires only on a change into
                // Expired and not when Expired is assigned again.
                var expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
                _claimsTokenValidity = value;
                if (expired)
                {
                    OnClaimsTokenExpired?.Invoke();
                }
            }
        }

        public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Missing;

        public bool ClaimsTokenRefreshRequested { get; set; }

        /// <summary>
        /// Returns the first token whose SiteInfo.Name equals siteId, or null when there is no
        /// authorization data or no match.
        /// </summary>
        public EntitlementToken? GetEntitlementToken(string siteId) => _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

        public bool RefreshClaimsToken(string tokenId)
        {
            // A missing claims token compares as a null id, so a non-null tokenId returns false
            // here.
            if (_claimsToken?.Info.TokenId != tokenId)
            {
                return false;
            }

            ClaimsTokenRefreshRequested = true;
            return true;
        }

        public bool UpdateTokenId(string tokenId, int timeLeft)
        {
            // Zero or negative seconds left means Expired. For example, timeLeft 30 gives Expiring
            // and 0 gives Expired.
            var validity = timeLeft <= 0 ? TokenValidity.Expired : TokenValidity.Expiring;
            if (_claimsToken != null && _claimsToken.Info.TokenId == tokenId)
            {
                Log.Info($"Claims token '{tokenId}' is {validity}.");
                ClaimsTokenValidity = validity;
                return true;
            }

            // The claims token is checked first. A matching entitlement token sets the one
            // validity value that all entitlement tokens share.
            if (_authorizationData?.Tokens.Any(token => token.TokenInfo.TokenId == tokenId) == true)
            {
                Log.Info($"Entitlement token '{tokenId}' is {validity}.");
                EntitlementTokensValidity = validity;
                return true;
            }

            return false;
        }

        public void CheckExpiration(DateTime now)
        {
            // Only a Valid token is checked, so Expiring or Expired never goes back to Valid here,
            // and Missing stays Missing.
            if (_claimsTokenValidity == TokenValidity.Valid && _claimsToken != null)
            {
                ClaimsTokenValidity = ValidityAt(_claimsToken.Info.ExpirationTime.ToUniversalTime(), now.ToUniversalTime());
            }

            if (EntitlementTokensValidity == TokenValidity.Valid && _authorizationData?.Tokens.Count > 0)
            {
                // The earliest expiration among the entitlement tokens decides the validity of all
                // of them.
                EntitlementTokensValidity = ValidityAt(_authorizationData.Tokens.Min(token => token.TokenInfo.ExpirationTime).ToUniversalTime(), now.ToUniversalTime());
            }
        }

        private static TokenValidity ValidityAt(DateTime expiration, DateTime now)
        {
            // An expiration equal to default(DateTime) counts as Valid. An expiration 61 seconds
            // after now gives Valid; 45 seconds after now is not later than now plus 60, so it
            // gives Expiring; at now or earlier it gives Expired.
            if (expiration == default || expiration > now.AddSeconds(ExpiringSeconds))
            {
                return TokenValidity.Valid;
            }

            return expiration > now ? TokenValidity.Expiring : TokenValidity.Expired;
        }

        /// <summary>
        /// Fields are written directly, so neither OnClaimsTokenUpdated nor OnClaimsTokenExpired is
        /// raised.
        /// </summary>
        public void CleanUp()
        {
            _authenticationData = null;
            _authorizationData = null;
            _claimsToken = null;
            _claimsTokenValidity = TokenValidity.Missing;
            EntitlementTokensValidity = TokenValidity.Missing;
            ClaimsTokenRefreshRequested = false;
        }

        private void SetClaimsToken(ClaimsToken value)
        {
            _claimsToken = value;
            ClaimsTokenValidity = value == null ? TokenValidity.Missing : TokenValidity.Valid;
            // Handlers get null when the token is cleared. When no authentication data is stored,
            // they get a new AuthenticationData built around the token alone, and that object is
            // not kept.
            OnClaimsTokenUpdated?.Invoke(value == null ? null : _authenticationData ?? new AuthenticationData(value, null, null, null, null, null, false, false, null, 0, false));
        }
    }
}
