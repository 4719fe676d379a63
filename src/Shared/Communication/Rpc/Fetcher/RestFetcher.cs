/*
 * Sends JSON requests over one lazily created HttpClient and turns failures into exceptions: error
 * statuses into HttpException subclasses, time-outs and connection failures into IOException, and
 * refused server certificates into CertificateInvalidException. The TLS callback runs inside a
 * send and leaves its reason in a field that the send's error handler reads, so that field is
 * cleared before every request. Connect only probes the TCP port; sends create the client
 * themselves when needed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher;

/// <summary>
/// A REST client over HttpClient with JSON bodies. The server certificate must chain to the given
/// CA certificate; with none, any certificate is taken (only for fetching the CA itself). Error
/// statuses are thrown as the matching HttpException, connection failures as IOException.
/// </summary>
public class RestFetcher(Uri baseUri, int apiVersion, string? caCertificate, string? overrideSrcIp, int connectionTimeoutSeconds)
    : IRestFetcher
{
    /// <summary>
    /// Base limit per request; extraTimeout adds to it, so 15 gives 45 s.
    /// </summary>
    private const int RequestTimeoutSeconds = 30;

    /// <summary>
    /// Null until the first Connect, send or ResetConnection, and again after Dispose, so a later
    /// call builds a new client.
    /// </summary>
    private HttpClient? _client;
    /// <summary>
    /// Written by ValidateServerCertificate during a send, read when that send fails.
    /// </summary>
    private CertificateInvalidException? _certificateError;

    /// <summary>
    /// Checks that the server takes connections; IOException when it does not.
    /// </summary>
    public void Connect()
    {
        // The probe uses its own socket, disposed on return; the HttpClient is only created here.
        _client ??= CreateClient();
        using var probe = new TcpClient();
        try
        {
            // Wait returns false on time-out; a refused or unresolvable host surfaces as
            // AggregateException.
            if (!probe.ConnectAsync(baseUri.DnsSafeHost, baseUri.Port).Wait(TimeSpan.FromSeconds(connectionTimeoutSeconds)))
            {
                throw new IOException($"Connecting to '{baseUri.Authority}' timed out.");
            }
        }
        catch (AggregateException e)
        {
            throw new IOException($"Connecting to '{baseUri.Authority}' failed: {e.GetBaseException().Message}", e);
        }
    }

    public void ResetConnection()
    {
        _client?.Dispose();
        _client = CreateClient();
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }

    public TOut Fetch<TOut, TIn>(string location, TIn? data, AuthorizationHeader? header, int extraTimeout) where TOut : new()
    {
        // "GET:api/items" splits at index 3 into method "GET" and path "api/items"; with no colon
        // the index is -1 and slicing throws.
        var separator = location.IndexOf(':');
        // The path is resolved against baseUri by the usual relative-URI rules, so a base path
        // without a trailing slash loses its last segment.
        var request = new HttpRequestMessage(new HttpMethod(location[..separator]), new Uri(baseUri, location[(separator + 1)..]));
        // Null data sends no body.
        if (data != null)
        {
            request.Content = new StringContent(Serializer.ToJson(data), Encoding.UTF8, "application/json");
        }

        var body = Send(request, header, extraTimeout);
        // An empty body or JSON null gives a new TOut; malformed JSON throws FormatException.
        return string.IsNullOrWhiteSpace(body) ? new TOut() : Serializer.ToObject<TOut>(body) ?? new TOut();
    }

    public void Upload(string location, string filePath, AuthorizationHeader? header)
    {
        // Content and file stay open until Send returns and are disposed after it.
        using var content = new MultipartFormDataContent();
        using var file = File.OpenRead(filePath);
        content.Add(new StreamContent(file), "file", Path.GetFileName(filePath));
        // Passes no extra time-out, so uploads get the base 30 s.
        Send(new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, location)) { Content = content }, header, 0);
    }

    /// <summary>
    /// The exception for an error status.
    /// </summary>
    public static HttpException CreateHttpException(int statusCode, string message, string body) => statusCode switch
    {
        303 => new HttpSeeOtherException(message, body),
        401 => new HttpUnauthorizedException(message, body),
        402 => new HttpLicenseException(message, body),
        404 => new HttpNotFoundException(message, body),
        405 => new HttpNotAllowedException(message, body),
        406 => new HttpNotAcceptableException(message, body),
        412 => new HttpPreconditionFailedException(message, body),
        500 => new HttpInternalServerError(message, body),
        _ => new HttpException(statusCode, message, body)
    };

    private string Send(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
    {
        _client ??= CreateClient();
        // With apiVersion 3 this asks for "application/json; version=3".
        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse($"application/json; version={apiVersion}"));
        if (header?.Authorization != null)
        {
            // Added without validation so the value goes out as given.
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        // The only time limit on the request, since the client's own Timeout is infinite.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(RequestTimeoutSeconds + extraTimeout));
        // Clears a reason left by an earlier request so it isn't thrown for this one.
        _certificateError = null;
        try
        {
            using var response = _client!.Send(request, timeout.Token);
            // Read before the status check so an error exception carries the body.
            var body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            var statusCode = (int)response.StatusCode;
            Log.Debug($"{request.Method} {request.RequestUri?.AbsolutePath} answered {statusCode}");
            // Not caught below, so it reaches the caller unchanged.
            throw CreateHttpException(statusCode, $"{statusCode} {response.ReasonPhrase}", body);
        }
        catch (HttpRequestException e)
        {
            // A refused TLS handshake fails as HttpRequestException; the recorded certificate
            // reason is thrown in place of a plain IOException.
            throw _certificateError ?? (Exception)new IOException(e.Message, e);
        }
        catch (OperationCanceledException e)
        {
            // Cancellation here comes from the time-out token.
            throw new IOException($"Request to '{baseUri.Host}' timed out.", e);
        }
    }

    private HttpClient CreateClient()
    {
        // Redirects are not followed, so a 303 comes back as a status and becomes
        // HttpSeeOtherException.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(connectionTimeoutSeconds),
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = ValidateServerCertificate }
        };
        if (!string.IsNullOrEmpty(overrideSrcIp))
        {
            // Replaces the handler's own connection setup, so every connection leaves from the
            // override address.
            handler.ConnectCallback = ConnectFromOverrideSrcIpAsync;
        }

        // Infinite so only the per-request token in Send limits time.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private async ValueTask<Stream> ConnectFromOverrideSrcIpAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // Port 0 lets the system pick the local port; an unparsable address throws here and
            // the socket is disposed.
            socket.Bind(new IPEndPoint(IPAddress.Parse(overrideSrcIp!), 0));
            await socket.ConnectAsync(context.DnsEndPoint, token);
            // The stream owns the socket, so closing the connection closes it.
            return new NetworkStream(socket, true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Whether the certificate chains to the CA in PEM; status tells why not.
    /// </summary>
    public static bool ChainsTo(X509Certificate certificate, string caCertificate, out string status)
    {
        using var ca = X509Certificate2.CreateFromPem(caCertificate);
        using var customChain = new X509Chain();
        // The given CA is the only root; the system store is not consulted.
        customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        customChain.ChainPolicy.CustomTrustStore.Add(ca);
        // Revocation is not checked.
        customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Build needs an X509Certificate2, so the certificate is loaded from its raw bytes.
        var chains = customChain.Build(X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()));
        // Empty when the chain built without problems.
        status = string.Join(", ", customChain.ChainStatus.Select(s => s.Status));
        return chains;
    }

    /// <summary>
    /// A handler that trusts what the system trusts, and a server whose certificate chains to the CA
    /// that caOfHost gives for its host.
    /// </summary>
    public static HttpClientHandler TrustingCaOf(Func<string, string?> caOfHost) => new()
    {
        ServerCertificateCustomValidationCallback = (request, certificate, _, errors) => errors == SslPolicyErrors.None ||
            (certificate != null && caOfHost(request.RequestUri!.Host) is { Length: > 0 } ca && ChainsTo(certificate, ca, out var _))
    };

    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Without a CA every certificate is taken.
        if (caCertificate == null)
        {
            return true;
        }

        if (certificate == null)
        {
            _certificateError = new CertificateInvalidException(false);
            return false;
        }

        // The custom chain decides trust, so the chain errors in errors are not consulted and a
        // private CA is accepted.
        if (!ChainsTo(certificate, caCertificate, out var status))
        {
            Log.Warn($"Server certificate of '{baseUri.Host}' does not chain to the CA: {status}");
            _certificateError = new CertificateInvalidException(true);
            return false;
        }

        // Even a chaining certificate must match the host name.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            _certificateError = new CertificateInvalidException(false);
            return false;
        }

        return true;
    }
}
