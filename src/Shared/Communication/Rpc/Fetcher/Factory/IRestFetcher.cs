using Shared.Client.Logic.Components.Controller;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// Calls a REST server. A location is prefixed with its HTTP method, as "GET:" or "POST:".
/// </summary>
public interface IRestFetcher : IDisposable
{
    TOut Fetch<TOut, TIn>(string location, TIn? data, AuthorizationHeader? header, int extraTimeout) where TOut : new();

    void Connect();

    void ResetConnection();

    void Upload(string location, string filePath, AuthorizationHeader? header);
}
