using System.Buffers.Text;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// The authorization-code flow with PKCE: the UI gets the link to the provider's authorization
/// endpoint, the code the browser brings back is traded at its token endpoint (both found through
/// the discovery document at the provider's RedirectUrl) for the ID and refresh tokens. A stored
/// refresh token is traded without the browser; the refresh token is kept in the secure storage.
/// </summary>
public class OidcHandler(ActionCenter actionCenter, ISecureStorage secureStorage, OidcProvider provider) : ProviderHandler
{
    private const string ClientId = "sdp-client";

    private readonly HttpClient _http = new(RestFetcher.TrustingCaOf(host => secureStorage.FetchCaCertificate(host, false)));
    private JsonNode? _endpoints;
    private string? _returnAddress;
    private string? _verifier;
    private string? _state;

    public override bool RenewToken(Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLogin)
    {
        if (!switchUser && !string.IsNullOrEmpty(provider.RefreshToken) &&
            Redeem(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = provider.RefreshToken, ["client_id"] = ClientId }))
        {
            return true;
        }

        _returnAddress = ListenForAnswer(answer => answer["state"] == _state && !string.IsNullOrEmpty(answer["code"]) && Redeem(new()
        {
            ["grant_type"] = "authorization_code", ["code"] = answer["code"]!, ["redirect_uri"] = _returnAddress!, ["client_id"] = ClientId,
            ["code_verifier"] = _verifier!
        }), onInput);
        Retry(switchUser, liveAppInstance);
        return false;
    }

    /// <summary>
    /// Sends the link again, with a new PKCE verifier; switchUser has the provider ask for the user.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        _verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(_verifier)));
        actionCenter.SendSamlLink($"{Endpoint("authorization_endpoint")}?response_type=code&client_id={ClientId}" +
                                  $"&redirect_uri={Uri.EscapeDataString(_returnAddress!)}&scope=openid%20offline_access&state={_state}" +
                                  $"&code_challenge={challenge}&code_challenge_method=S256{(switchUser ? "&prompt=login" : "")}", liveAppInstance);
    }

    private string Endpoint(string name)
    {
        try
        {
            _endpoints ??= JsonNode.Parse(_http.GetStringAsync($"{provider.RedirectUrl!.TrimEnd('/')}/.well-known/openid-configuration").Result);
            return (string?)_endpoints?[name] ?? throw new ErrorMessageException($"The identity provider names no {name}.");
        }
        catch (AggregateException e) when (e.InnerException is HttpRequestException)
        {
            throw new IOErrorMessageException(e.InnerException.Message);
        }
    }

    /// <summary>
    /// Trades the grant for tokens, which go to the provider; false when the provider refused it.
    /// </summary>
    private bool Redeem(Dictionary<string, string> grant)
    {
        using var response = _http.PostAsync(Endpoint("token_endpoint"), new FormUrlEncodedContent(grant)).Result;
        if (!response.IsSuccessStatusCode)
        {
            Log.Info($"The identity provider refused the {grant["grant_type"]} grant: {(int)response.StatusCode}.");
            return false;
        }

        var tokens = JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
        provider.IdToken = (string?)tokens["id_token"];
        provider.RefreshToken = (string?)tokens["refresh_token"] ?? provider.RefreshToken;
        var claims = JsonNode.Parse(Base64Url.DecodeFromChars(provider.IdToken!.Split('.')[1]));
        provider.Username = (string?)claims?["preferred_username"] ?? (string?)claims?["sub"];
        secureStorage.StoreOidcRefreshToken(provider.Name, Serializer.ToJson(new OidcRefreshToken { RefreshToken = provider.RefreshToken, Username = provider.Username }));
        return true;
    }
}
