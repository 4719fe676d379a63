/*
 * A base for login steps that exchange one action object with the UI through IActionCenter and
 * report their outcome as a LoginHandlerResult on a TaskCompletionSource. StartAsync publishes the
 * action and subscribes to its input and cancel events, and a submission completes the task with
 * NeedsProcessing. ProcessAsync then clears errors, installs a fresh task source and runs the
 * derived HandleInput. A step ends through Finish, which unsubscribes, cleans up, withdraws the
 * request and sets the result. RequireProcessing and Finish both use TrySetResult, so on a given
 * task source the first result wins.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class LoginHandler<T> : ILoginHandler, IDisposable where T : class, ILoginAction, new()
    {
        protected readonly IActionCenter ActionCenter;

        /// <summary>
        /// The single action object shared with the UI for the handler's lifetime; all events and
        /// requests refer to it.
        /// </summary>
        private readonly T _consumerLoginAction;
        /// <summary>
        /// Replaced in ProcessAsync for each processing round; StartAsync and AutoLogin read the
        /// current one.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;

        /// <summary>
        /// While true, RequestNewInput passes on only requests marked authenticating.
        /// </summary>
        protected bool AutoLoginOngoing;

        protected LoginHandler(IActionCenter actionCenter)
        {
            _consumerLoginAction = new T();
            ActionCenter = actionCenter;
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        protected abstract bool CanAutoLogin(bool allowAutoLogin);

        public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin)
        {
            loginResult = null!;
            if (CanAutoLogin(allowAutoLogin) is false)
            {
                Log.Debug("Autologin not possible");
                return false;
            }
            
            AutoLoginOngoing = true;
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
            RequestNewInput(_consumerLoginAction, true);
            // HandleInput runs synchronously here. Exceptions it throws, such as those the connect
            // handlers rethrow during auto-login, propagate to the caller of AutoLogin.
            HandleInput(_consumerLoginAction);
            AutoLoginOngoing = false;
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

            // Since HandleInput has already returned, a task still open here means the step is
            // waiting for user input. The result is then Login, carrying the action's error.
            if (_taskSource.Task.IsCompleted is false)
            {
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return false;
            }

            try
            {
                loginResult = _taskSource.Task.Result;
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                // Example: Finish(LoggingIn) makes this return true, while RequireProcessing's
                // NeedsProcessing makes it return false.
                return loginResult.LoginState != LoginState.NeedsProcessing;
            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException)
            {
                // Autologin task was not completed because the step is not autologin.
                return false;
            }
        }
        
        protected abstract void HandleInput(T action);
        protected abstract void HandleCancel(T action);
        protected abstract void DefaultActionData(T action);
        protected abstract void RemoveErrorMessages(T action);

        public Task<LoginHandlerResult> StartAsync()
        {
            // The events are subscribed on each call, and Finish removes them again.
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.OnUserInput += HandleInputLoginLoginAction;
            _consumerLoginAction.OnCancel += HandleCancelLoginLoginAction;
            RequestNewInput(_consumerLoginAction);
            // Reset logout error message
            _consumerLoginAction.LogoutErrorMessage = null;
            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage,
            ErrorMessage? logoutErrorMessage = null)
        {
            Log.Info($"User input required for '{GetType().Name}'.");
            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        public Task<LoginHandlerResult> ProcessAsync()
        {
            RemoveErrorMessagesInternal(_consumerLoginAction);
            // A fresh task source is used for each round, so a result set in an earlier round
            // cannot answer this one.
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            HandleInput(_consumerLoginAction);
            return _taskSource.Task;
        }

        private void HandleInputLoginLoginAction()
        {
            // GoToLogin ends the step with Login. Any other submission is reported as
            // NeedsProcessing so the caller can run ProcessAsync.
            if (_consumerLoginAction.GoToLogin)
            {
                Finish(LoginState.Login);
            }
            else
            {
                Log.Debug("Process new action data");

                RequestNewInput(_consumerLoginAction, true);
                RequireProcessing();
            }
        }

        protected void RequireProcessing()
        {
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleCancelLoginLoginAction()
        {
            Log.Debug("Process cancel for action");

            // The request is renewed as authenticating before the derived HandleCancel decides
            // whether to abandon pending work.
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }

        public virtual void CleanUp()
        {
            // CleanUp method intended for override by ConnectLoginHandler
        }

        public virtual void Dispose()
        {
            // Disposing ends the step with Setup. If a result was already set, TrySetResult leaves
            // it unchanged.
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");

            // Unsubscribing first stops further UI events from reaching a finished handler.
            _consumerLoginAction.OnUserInput -= HandleInputLoginLoginAction;
            _consumerLoginAction.OnCancel -= HandleCancelLoginLoginAction;
            CleanUp(_consumerLoginAction);

            ActionCenter.RemoveRequest(_consumerLoginAction, true);
            // TrySetResult keeps the first result, so later Finish or RequireProcessing calls on
            // the same task source have no effect.
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action)
        {
        }

        protected void RequestNewInput(T action, bool authenticating = false)
        {
            // During auto-login the UI is not prompted unless the request is authenticating.
            if (AutoLoginOngoing && authenticating is false)
            {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");
            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            // The base clears ErrorMessage first, and RemoveErrorMessages may clear more; the
            // connect handlers override it to do nothing extra.
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }

    /// <summary>
    /// The outcome of a step: the next LoginState and an ErrorMessage, which is null when none is
    /// given.
    /// </summary>
    public class LoginHandlerResult
    {
        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null!)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }

        public LoginState LoginState { get; }
        public ErrorMessage ErrorMessage { get; }
    }
}
