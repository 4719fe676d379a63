using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions of the profiles and which one is current, with the queues of sessions to add,
/// remove and select that the session collection logic works off.
/// </summary>
public class SessionCollection(Setup.Setup setup)
{
    private readonly Queue<Profile> _additions = new();
    private readonly Queue<ISessionLogic> _removals = new();
    private readonly Queue<Profile> _selections = new();
    private ISessionLogic? _currentSessionLogic;

    /// <summary>
    /// Raised with the new session before it becomes current.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanging;

    /// <summary>
    /// Raised with the new session once it is current.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanged;

    public IEnumerable<Profile> Profiles => setup.Profiles.ToList();

    public List<ISessionLogic> SessionLogics { get; } = [];

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (_currentSessionLogic == value)
            {
                return;
            }

            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
            OnSessionChanged?.Invoke(value);
        }
    }

    public Profile? SelectedProfile => _currentSessionLogic?.Profile;

    /// <summary>
    /// The selected profile, or else the first; the removed profile is never the answer.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile? removedProfile)
    {
        var selected = setup.SelectedProfile;
        return selected != null && selected != removedProfile ? selected : setup.Profiles.FirstOrDefault(profile => profile != removedProfile);
    }

    public void QueueSessionAddition(Profile profile) => _additions.Enqueue(profile);

    public void QueueSessionRemoval(ISessionLogic session) => _removals.Enqueue(session);

    public void QueueSessionSelection(Profile? profile)
    {
        if (profile != null)
        {
            _selections.Enqueue(profile);
        }
    }

    public bool HasQueuedSessionSelections() => _selections.Count > 0;

    public bool TryDequeueSessionAddition(out Profile profile) => _additions.TryDequeue(out profile);

    public bool TryDequeueSessionRemoval(out ISessionLogic session) => _removals.TryDequeue(out session);

    public bool TryDequeueSessionSelection(out Profile profile) => _selections.TryDequeue(out profile);

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find(session => session.Profile.Id == profile.Id);
        return sessionLogic != null;
    }

    /// <summary>
    /// The sessions of the profile's group: the profile itself, and for a profile a Controller
    /// configured, the configured profiles with the same name.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = SessionLogics.FindAll(session => session.Profile.Id == profile.Id ||
            (profile.ConfiguredBy != null && session.Profile.ConfiguredBy != null && session.Profile.Name == profile.Name));
        return sessionLogics.Count > 0;
    }

    public void ClearSessions()
    {
        CurrentSessionLogic = null;
        foreach (var session in SessionLogics)
        {
            session.Dispose();
        }

        SessionLogics.Clear();
    }
}
