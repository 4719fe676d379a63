using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new token from an external identity provider. The browser brings the provider's answer
/// back to a listener on 127.0.0.1.
/// </summary>
public abstract class ProviderHandler
{
    private HttpListener? _listener;
    private string? _returnAddress;

    /// <summary>
    /// Starts getting a token; onInput is called once the provider has answered. Returns true when
    /// the token was got at once.
    /// </summary>
    public abstract bool RenewToken(Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLogin);

    /// <summary>
    /// Stops listening for the provider's answer.
    /// </summary>
    public void CleanUp()
    {
        _listener?.Close();
        _listener = null;
    }

    /// <summary>
    /// Listens on 127.0.0.1 for the browser bringing the provider's answer; takeAnswer takes its
    /// query, and once the browser has been told, onInput follows a taken one. Returns the return
    /// address to name in the link.
    /// </summary>
    protected string ListenForAnswer(Func<NameValueCollection, bool> takeAnswer, Action onInput)
    {
        if (_listener != null)
        {
            return _returnAddress!;
        }

        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _returnAddress = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var listener = _listener = new HttpListener();
        listener.Prefixes.Add(_returnAddress);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    var taken = takeAnswer(context.Request.QueryString);
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(taken
                        ? "Signed in at the identity provider. This window can be closed."
                        : "The identity provider's answer could not be taken."));
                    context.Response.Close();
                    if (taken)
                    {
                        onInput();
                    }
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }
            }
        });
        return _returnAddress;
    }
}
