/*
 * Carries one URL; the action center raises it as its OnSendWeblink event.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void WeblinkActivatedDelegate(string url);
