namespace Shared.Client.Logic.Components.Session;

public static class SessionLogicSelectionExtensions
{
    /// <summary>
    /// Picks one session of a group: by weight among those whose Controller answers, or by weight
    /// among all when none does. Checking can take a while; a cancelled token throws
    /// OperationCanceledException.
    /// </summary>
    public static ISessionLogic SelectSessionLogic(this List<ISessionLogic> sessionLogics, CancellationToken cancellationToken)
    {
        if (sessionLogics.Count == 1)
        {
            return sessionLogics[0];
        }

        var random = new Random();
        var candidates = sessionLogics.ToList();
        while (candidates.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = candidates.SelectSessionLogicOnWeight(random);
            if (candidate is not SessionLogic sessionLogic || sessionLogic.IsControllerReachable(cancellationToken))
            {
                return candidate;
            }

            candidates.Remove(candidate);
        }

        return sessionLogics.SelectSessionLogicOnWeight(random);
    }

    /// <summary>
    /// A random session, each as likely as its profile's weight; with no weight at all the first.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var total = sessionLogics.Sum(session => Math.Max(session.Profile.Weight, 0));
        if (total == 0)
        {
            return sessionLogics[0];
        }

        var pick = random.Next(total);
        foreach (var session in sessionLogics)
        {
            pick -= Math.Max(session.Profile.Weight, 0);
            if (pick < 0)
            {
                return session;
            }
        }

        return sessionLogics[^1];
    }
}
