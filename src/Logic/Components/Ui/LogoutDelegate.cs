/*
 * The sign-out signal; the user action logic raises it with isBlocked false and the reason.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void LogoutDelegate(bool isBlocked, ErrorMessage? errorMessage);
