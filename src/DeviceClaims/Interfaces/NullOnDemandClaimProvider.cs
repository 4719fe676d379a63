/*
 * Every query reports absence: no file exists, dates are DateTime.MinValue, lists are empty, and
 * process, service and registry checks are false. None of it touches the file system, processes or
 * registry.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    // A null version of the provider, which returns default values
    public class NullOnDemandClaimProvider : IOnDemandClaimProvider
    {
        public DateTime FileCreated(string filePath) => DateTime.MinValue;
        public bool FileExists(string filePath) => false;
        public string FileSHA512(string filePath) => string.Empty;

        /// <summary>
        /// -1 matches the size the default provider returns for a missing file.
        /// </summary>
        public long FileSize(string filePath) => -1;

        public DateTime FileUpdated(string filePath) => DateTime.MinValue;

        public string FileVersion(string filePath) => string.Empty;

        public ComparableList ProcessList() => new ComparableList();

        public bool ProcessRunning(string processName) => false;

        public bool RegExists(string path) => false;

        public string RegQuery(string path) => string.Empty;

        public ComparableList ServiceList() => new ComparableList();

        public bool ServiceRunning(string serviceName) => false;
    }
}
