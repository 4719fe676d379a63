/*
 * Keeps one gateway's control channel connected and its tokens current, driven by repeated Process
 * calls. Each call first has to pass the reconnect retry timer. ProcessInternal then creates or
 * recreates the channel client, and ProcessApis steps through a small state machine: log in, push
 * token updates, then send the pending unreachable-site list. Token events from the provider and
 * the device-claims consumer send nothing themselves; they only set _tokenAction and
 * _hasIncomingTokenDuringRequest, which the next Process call acts on. Login and update requests
 * are handlers polled across calls until their result is collected. Process maps channel
 * exceptions to recovery: token refresh, forced re-login, or ForceNeverTimeout to stop retrying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// The constructor subscribes to three events, so the token provider and device-claims consumer
    /// keep a reference to this instance until Dispose removes the handlers.
    /// </summary>
    public class GatewayLogic : IGatewayLogic
    {
        // When there are updates to arrived tokens before the full update, this is used to tell us we need another update after we are done.
        private bool _hasIncomingTokenDuringRequest;

        // If we are currently waiting for a new claims token to arrive.
        private bool _waitingClaimsTokenUpdate;
        private readonly object _controlChannelDisposeLock = new object();
        private readonly string _siteId;
        private readonly string _debugName;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;
        /// <summary>
        /// Set by the first ClaimsTokenInvalidException and cleared by any ProcessInternal pass
        /// that returns without throwing.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        private IControlChannelClient _controlChannelClient;
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// Latest unreachable-site list awaiting sending. Null means nothing is pending; an empty
        /// list is still sent, and without waiting on the unreachable-site timer.
        /// </summary>
        private IEnumerable<string> _pendingUnreachableSites;
        /// <summary>
        /// Starts at Login so the first connected pass logs in. NewTokenArrived never turns Login
        /// into Update, so a pending login is not skipped.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// True while not connected, while a login or token update is still due, or while an
        /// unreachable-site list waits to be sent.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;
        public string GatewayName { get; }

        /// <summary>
        /// Use this to start and operate a new gateway connection.
        /// </summary>
        /// <param name="siteId">Target site ID.</param>
        /// <param name="gatewayName">Gateway name e.g. host address.</param>
        /// <param name="debugName">Log string for debugging this instance in the log.</param>
        /// <param name="controlChannelFactory">To be used when creating control channels.</param>
        /// <param name="tokenProvider">The token provider used to get and update tokens.</param>
        /// <param name="deviceTokenConsumer">The device claims getter.</param>
        /// <param name="increasingRetryTimer">Connection timeout before retrying connection again.</param>
        public GatewayLogic(string siteId, string gatewayName, string debugName,
            IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer,
            RetryTimer increasingRetryTimer, RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;

            // These subscriptions are removed again in CleanUp.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        /// <inheritdoc />
        public void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        /// <inheritdoc />
        public void ForceReconnect()
        {
            // Only marks a login as due. The existing channel is kept, and the next connected pass
            // sends a new login over it unless a refreshed claims token is still awaited.
            _tokenAction = TokenActions.Login;
        }

        /// <inheritdoc />
        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            // Replaces any list not yet sent, so only the newest list goes out.
            _pendingUnreachableSites = siteNames;

            // When the timer is Inactive no buffer is added here; ProcessApis starts the timer on
            // its next pass.
            if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                // Buffer a send a bit because it could due a lot of blocking disk communication.
                // Only 3 secs will be a buffer. Next time this method is called the restarting the
                // timer and it has to reach 3 secs again.
                _unreachableSiteTimer.AddTimeoutBuffer((TimePassed)3d);
            }
        }

        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        /// <summary>
        /// Records that a token changed after the current request was built, and drops any
        /// in-flight update handler so HandleUpdateTokensRequest builds a fresh request with the
        /// newest tokens. A pending Login stays Login; if that login is already in flight, the flag
        /// makes ProcessApis follow it with an update. Example: with _tokenAction at Nothing, an
        /// entitlement event sets it to Update, and the next connected pass calls
        /// BeginUpdateTokens.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;

            // Ongoing update should be canceled in order to send the new one.
            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            // This should not happen after we got access but may happen if token is explicitly removed.
            if (authenticationData == null) return;

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));

            NewTokenArrived();
            // Clears the wait set by the refresh paths in Process, so ProcessApis can send the
            // deferred login with the new claims token.
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            // Only Expired blocks the push here; a Missing validity is still sent, unlike in the
            // device-claims handler.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));

            NewTokenArrived();
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            // Device claims are pushed only once entitlement tokens are neither expired nor
            // missing, and a null device token is ignored.
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is TokenValidity.Expired or TokenValidity.Missing)
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));

            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            // Clearing the wait flag and the action leaves no login or update scheduled for a
            // later pass.
            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            // The null check inside the lock means a second caller finds the client already
            // cleared and does not dispose it again. Handler references are dropped even without a
            // client, because they belong to the old channel.
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null) return;

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));

                // The factory is cleaned up before the client is disposed and the field is
                // cleared.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        /// <summary>
        /// Does nothing until the reconnect timer times out. The timer is restarted before any work
        /// and reset on every non-failed result, so a Failed result, an IOException or an operation
        /// failure leaves the restarted timer to pace the next attempt. IsConnected becomes true
        /// only on Success with a connected channel. Continue and Aborted leave it unchanged, and
        /// Failed or any caught exception falls through to set it false.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                var result = ProcessInternal(currentTime);

                _invalidClaimsTokenDetected = false;
                if (result != ProcessResult.Failed)
                {
                    _reconnectRetryTimer.Reset();

                    if (result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                    return;
                }
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));

                // Example: the first failure sets the flag and asks for a refresh. If the next
                // pass throws the same exception with no clean pass in between, retries stop.
                if (_invalidClaimsTokenDetected)
                {
                    // This error means the token is not valid and if we already tried we should stop and not try again.
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;

                    // Try get updated token if we have changed token remote.
                    Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                    // Login is rescheduled, and held until a new claims token arrives, only when
                    // the provider accepts the refresh. Otherwise the current action stays as it
                    // is.
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));
                // Login is then held until HandleClaimsTokenUpdated clears
                // _waitingClaimsTokenUpdate.
                _reconnectRetryTimer.Reset();

                // Try get updated token since claims was rejected.
                if (_tokenProvider.UpdateTokenId(e.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));
                _reconnectRetryTimer.Reset();

                // The action is not changed here; a renewed entitlement token reaches the gateway
                // through HandleEntitlementTokensUpdated, which schedules an update.
                _tokenProvider.UpdateTokenId(e.TokenId, 0);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
                // Process stops retrying until ChangeTimeoutBehavior sets another behavior.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog("Session not found."));
                _reconnectRetryTimer.Reset();

                // Get a new session by logging in.
                _tokenAction = TokenActions.Login;
                // Unlike the token paths, this login is sent with the current tokens, without
                // waiting for a new claims token.
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
            }
            // Reached after a Failed result and after every caught exception.
            IsConnected = false;
        }

        /// <summary>
        /// Expired claims or entitlement tokens fail the pass before the channel is touched. A
        /// channel reporting Disconnected is disposed and recreated in the same pass. A new client
        /// drops stale handlers and schedules a login, since nothing has been sent on it yet.
        /// </summary>
        private ProcessResult ProcessInternal(Time currentTime)
        {
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
            }

            if (_controlChannelClient == null)
            {
                Log.Info(_debugName.CreateCallerLog("Creating a new connection."));

                try
                {
                    // The factory receives this instance. A creation IOException fails the pass,
                    // so the retry timer paces the next attempt.
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException e)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                    return ProcessResult.Failed;
                }

                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(currentTime);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
        }
        
        /// <summary>
        /// A channel not yet connected counts as Success, so the retry timer is reset while the
        /// connection completes and IsConnected stays as it was. A successful login without new
        /// tokens returns at once, so unreachable sites are sent on a later pass.
        /// </summary>
        private ProcessResult ProcessApis(Time currentTime)
        {
            if (!ControlChannelConnected())
            {
                return ProcessResult.Success;
            }

            // Login is held back while a refreshed claims token is awaited. A Continue result
            // returns below with Login still set, so the next pass polls the same handler.
            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var result = HandleLoginRequest(_controlChannelClient);
                // Aborted means an expired entitlement token is being renewed. It skips the result
                // checks, so without new tokens the action drops to Nothing and Aborted is
                // returned; the renewed token later arrives as an update.
                if (result != ProcessResult.Aborted)
                {
                    if (result == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    }

                    if (result != ProcessResult.Success)
                    {
                        return result;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                }

                // A token that changed while the login was in flight is sent in this same pass by
                // falling into the update step.
                if (_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Update;
                }
                else
                {
                    _tokenAction = TokenActions.Nothing;
                    return result;
                }
            }

            if (_tokenAction == TokenActions.Update)
            {
                var result = HandleUpdateTokensRequest(_controlChannelClient);
                // Aborted here means there were no tokens to send at all, and the action is reset
                // to Nothing rather than retried.
                if (result != ProcessResult.Aborted)
                {
                    if (result == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (result != ProcessResult.Success)
                    {
                        return result;
                    }
                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                    // We found at least one new token during the update request, so we need to do a new request.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        // Update stays scheduled and IsConnected is left unchanged, so the next
                        // pass builds a request with the newer token.
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }


            // Don't send update before login sequence is complete.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // A non-empty list is delayed. The first pass starts the unreachable-site timer,
                // and later passes return until it times out, with NotifySitesUnreachableUpdated
                // replacing the list meanwhile. An empty list skips the wait.
                if (_pendingUnreachableSites.Any())
                {
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                    {
                        _unreachableSiteTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }
                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));

                _controlChannelClient.SendUnreachableSites(_pendingUnreachableSites);

                // Clearing the list ends the pending-sites condition in NeedsUpdate.
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// An entitlement token past its expiration makes the provider fetch a new one and returns
        /// Aborted. Continue means either there is no claims token yet or the handler has no
        /// result. The handler is cleared once its result is collected, so the next login builds a
        /// new request.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            // Lifted comparison: a missing token compares false, and the login proceeds without
            // it.
            if (entitlementToken?.ExpirationTime < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();

                _tokenProvider.UpdateTokenId(entitlementToken.Value.TokenId, 0);
                return ProcessResult.Aborted;
            }

            if (_loginRequestHandler == null && !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                // No claims token yet: Login stays pending and is tried again on the next call,
                // without counting as logged in.
                return ProcessResult.Continue;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var handler = _loginRequestHandler;
            _loginRequestHandler = null;
            return handler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        /// <summary>
        /// Only the claims token is required; device claims and the entitlement token may be null
        /// and are passed on as they are. The incoming-token flag is cleared just before
        /// BeginLogin, so only tokens arriving after this point trigger the follow-up update.
        /// </summary>
        private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler requestHandler)
        {
            requestHandler = null;
            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
            return true;
        }

        /// <summary>
        /// Returns Aborted only when no request could be built. A handler dropped by
        /// NewTokenArrived is replaced here by a fresh request; polling otherwise matches
        /// HandleLoginRequest.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null &&
                !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var handler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            return handler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler requestHandler)
        {
            requestHandler = null;

            // Expired claims and entitlement tokens are passed as null instead of blocking the
            // update.
            ClaimsToken claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;

            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;

            EntitlementToken? entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired
                ? _tokenProvider.GetEntitlementToken(_siteId)
                : null;

            // Can't be without tokens here.
            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));

            // Cleared right before sending, so a token arriving while this request is in flight
            // sets it again.
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
            return true;
        }
    }
}
