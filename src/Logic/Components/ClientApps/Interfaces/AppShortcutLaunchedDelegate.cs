/*
 * Handler type reporting a launched shortcut's uri, its source and whether it succeeded.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
