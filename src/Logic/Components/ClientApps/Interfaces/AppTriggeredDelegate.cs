/*
 * Handler type for the user triggering the app with the given id.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public delegate void AppTriggeredDelegate(string id);
