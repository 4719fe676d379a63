namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ISiteStatusProvider
    {
        /// <summary>
        /// True while the session is suspended and its sites are down on purpose.
        /// </summary>
        bool Suspended { get; }
    }
}
