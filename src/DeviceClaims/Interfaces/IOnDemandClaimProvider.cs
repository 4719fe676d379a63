/*
 * Declares twelve members, each answering one kind of query about a file path, a process or
 * service name, or a Reg path; the two list members return ComparableList values.
 */
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Answers the on-demand claims the Controller asks this device for.
    /// </summary>
    public interface IOnDemandClaimProvider
    {
        bool FileExists(string filePath);
        long FileSize(string filePath);
        DateTime FileCreated(string filePath);
        DateTime FileUpdated(string filePath);
        string FileVersion(string filePath);
        string FileSHA512(string filePath);
        bool ProcessRunning(string processName);
        ComparableList ProcessList();
        bool ServiceRunning(string serviceName);
        ComparableList ServiceList();
        bool RegExists(string path);
        string RegQuery(string path);
    }
}
