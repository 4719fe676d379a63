/*
 * Drives the per-profile session logics held in a SessionCollection. Each Process call drains
 * queued removals, additions and selections in that order. If no session is current, it falls back
 * to the highest-priority profile, then runs idle handling and the current session. A switch
 * suspends a logged-in current session, picks one of the sessions for the profile through a
 * cancellable selection, and resumes it if it is suspended. A CancellationTokenSource exists only
 * while a switch runs, which is what AbortProfileSelection and ProfileSelectionOngoing observe.
 * Logout, suspend, resume and banner actions go only to the current session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Collection of session logics for each profile
    ///
    /// This class is to:
    /// - Make sure State and User Action was transferred correctly to correct session
    /// - It handles the logout and login in the background
    /// - Create, Remove and Select Session logic for the profiles added from user or pushed from controller
    ///
    /// </summary>
    public class SessionCollectionLogic : IDisposable
    {
        /// <summary>
        /// Raised before and after each switch and after a removal, so listeners can publish state,
        /// including whether a selection is ongoing.
        /// </summary>
        public event Action OnSendCurrentState;

        /// <summary>
        /// Raised after a switch with the selected profile's ExtractedId, and only when that id is
        /// non-null.
        /// </summary>
        public event Action<string?> OnProfileSelected;

        private readonly SessionLogicFactory sessionLogicFactory;
        private readonly SessionCollection sessionCollection;
        private readonly IClientIdleLogic idleLogic;

        private List<ISessionLogic> SessionLogics => sessionCollection.SessionLogics;

        private ISessionLogic? CurrentSessionLogic
        {
            get => sessionCollection.CurrentSessionLogic;
            set => sessionCollection.CurrentSessionLogic = value;
        }

        /// <summary>
        /// Non-null only inside ProcessSwitchSession, from before the first state notification
        /// until its finally block disposes it.
        /// </summary>
        private CancellationTokenSource? _profileSelectionCts = null;

        /// <summary>
        /// Read when each session logic is created, so changing it affects only sessions created
        /// afterwards.
        /// </summary>
        public bool ShouldAutoLogin { get; set; } = true;

        public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
        {
            this.sessionLogicFactory = sessionLogicFactory;
            this.sessionCollection = sessionCollection;
            this.idleLogic = idleLogic;
        }

        /// <summary>
        /// If a user switch a profile when a profile in selection process
        /// We should cancel the random function and break it
        /// </summary>
        public void AbortProfileSelection()
        {
            try
            {
                // The finally block disposes the source before clearing the field, so a cancel
                // arriving in between can throw ObjectDisposedException.
                _profileSelectionCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The selection has just ended, so there is nothing left to abort.
            }
        }

        /// <summary>
        /// True while a switch holds an uncancelled source or while selections are queued. After an
        /// abort the first part becomes false even before the switch completes.
        /// </summary>
        public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || sessionCollection.HasQueuedSessionSelections();

        /// <summary>
        /// Handle profile creation and removal
        /// </summary>
        /// <param name="currentTime"></param>
        /// <returns>Returns true if there is a current session logic</returns>
        public bool Process(Time currentTime)
        {
            // Removals run first, so a removed current session can queue its replacement, and the
            // selection loop below handles it in the same call.
            while (sessionCollection.TryDequeueSessionRemoval(out ISessionLogic session))
            {
                RemoveSession(session);
            }

            // Additions only create session logics; they do not make any of them current.
            while (sessionCollection.TryDequeueSessionAddition(out Profile newProfile))
            {
                CreateSessionLogic(newProfile);
            }

            while (sessionCollection.TryDequeueSessionSelection(out Profile newProfile))
            {
                ProcessSwitchSession(currentTime, newProfile);
            }

            // Used at startup or when a cancelled switch left nothing current; this profile is
            // selected directly instead of being queued.
            if (CurrentSessionLogic == null)
            {
                Profile? firstPrioritizedProfile = sessionCollection.GetFirstPrioritizedProfile(null);
                if (firstPrioritizedProfile != null)
                {
                    Log.Info("No current session logic, selecting the highest prioritized profile.");
                    ProcessSwitchSession(currentTime, firstPrioritizedProfile);
                }
            }

            if (CurrentSessionLogic == null)
            {
                return false;
            }
#pragma warning disable 4014
            // The returned task is not awaited, so Process continues to the current session
            // without waiting for idle handling to finish.
            idleLogic.Process(currentTime, SessionLogics);
#pragma warning restore 4014
            CurrentSessionLogic.Process(currentTime);

            return true;
        }

        /// <summary>
        /// Switching session involves
        /// - Suspending previous session
        /// - Getting session logic for the new profile from all the available profiles
        /// - Select logic based on weight
        /// - Resuming the new selected profile session
        /// </summary>
        private void ProcessSwitchSession(Time currentTime, Profile profile)
        {
            Log.Info($"Switching to {profile.ToLogString()}");
            // Created before the first OnSendCurrentState, so listeners already see
            // ProfileSelectionOngoing as true.
            _profileSelectionCts = new CancellationTokenSource();
            OnSendCurrentState?.Invoke();

            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            {
                Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
                // Processing once right away lets the suspension take effect before another
                // session is chosen. Sessions that are not logged in are not suspended.
                CurrentSessionLogic.Suspend(false);
                CurrentSessionLogic.Process(currentTime);
            }

            // May hold several session logics for the profile, or a single newly created one.
            List<ISessionLogic> sessionLogicsInProfiles = FindOrCreateSessionLogics(profile);
            try
            {
                // Selection observes the token, and AbortProfileSelection cancelling it leads to
                // the catch below, which keeps the previous session.
                CurrentSessionLogic = sessionLogicsInProfiles.SelectSessionLogic(_profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
                if (CurrentSessionLogic == null)
                {
                    Log.Info("No previous profile. Selecting profile in group.");
                    // With no previous session, one candidate is picked by weight so the
                    // collection is not left without a current session.
                    CurrentSessionLogic = sessionLogicsInProfiles.SelectSessionLogicOnWeight(new Random());
                }
            }
            finally
            {
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;
                // Profiles without an ExtractedId skip the selection event, but state is still
                // sent.
                if (CurrentSessionLogic?.Profile.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }
                OnSendCurrentState?.Invoke();
            }

            // Only a suspended session is resumed; one that is not suspended is left as it is.
            if (CurrentSessionLogic?.IsSuspended == true)
            {
                Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
                CurrentSessionLogic.Resume();
            }

            Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
        }

        private List<ISessionLogic> FindOrCreateSessionLogics(Profile profile) => sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic> sessionLogics) ? sessionLogics : new List<ISessionLogic> { CreateSessionLogic(profile) };

        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            // A logic whose profile already has one in the collection is not added.
            if (!sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out var existingSessionLogic))
            {
                SessionLogics.Add(sessionLogic);
            }
        }

        private ISessionLogic CreateSessionLogic(Profile profile)
        {
            // A duplicate addition returns the existing logic instead of creating a second one for
            // the same profile.
            if (sessionCollection.TryGetSessionLogic(profile, out ISessionLogic existingSessionLogic))
            {
                Log.Warn($"Session for {profile.ToLogString()} already exists ");
                return existingSessionLogic;
            }
            Log.Info($"Creating session for {profile.ToLogString()}.");
            var newSessionLogic = sessionLogicFactory.Create(profile, ShouldAutoLogin);
            AddSessionLogic(newSessionLogic);
            return newSessionLogic;
        }

        private void RemoveSession(ISessionLogic session)
        {
            Log.Info($"Removing session {session.Profile.ToLogString()}.");
            // A session not found in the list is neither disposed nor announced.
            if (!SessionLogics.Remove(session))
            {
                Log.Info("Could not find the session.");
                return;
            }

            if (session == CurrentSessionLogic)
            {
                CurrentSessionLogic = null;
                // The replacement is queued instead of switched to here; the selection loop in
                // Process picks it up.
                sessionCollection.QueueSessionSelection(sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }

            // Disposed only after it is detached from the list and from the current slot.
            session.Dispose();
            OnSendCurrentState?.Invoke();
        }

        public void Suspend()
        {
            CurrentSessionLogic?.Suspend(false);
        }

        public void Resume()
        {
            CurrentSessionLogic?.Resume();
        }

        public void Logout(bool removeCredentials, ErrorMessage errorMessage)
        {
            CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
        }

        public void PortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        public void AddProfileConfigurationUserAction(Func<Task> applyProfileConfiguration)
        {
            // Requires a current session logic to exist when called.
            CurrentSessionLogic.HandleProfileConfigurationChanged(applyProfileConfiguration);
        }

        public void RemoveProfileConfigurationUserAction()
        {
            // Cancels pending ProfileConfigurationUpdateAction entries on the current session,
            // which must exist.
            CurrentSessionLogic.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
        }

        public void Dispose()
        {
            // Disposal goes through the collection, which clears all sessions.
            sessionCollection.ClearSessions();
        }
    }
}
