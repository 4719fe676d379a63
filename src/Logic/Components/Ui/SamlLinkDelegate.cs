/*
 * Carries a URL and an optional live app instance id; the action center raises it as
 * OnSendSamlLink.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);
