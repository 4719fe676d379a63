/*
 * Handler type for cancelling the app with the given id.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public delegate void AppCancelledDelegate(string id);
