/*
 * Answers on-demand claim queries about files and running processes on the local machine. Service
 * and registry queries return fixed negative results here and are virtual, so subclasses can
 * supply real answers. Each file query first turns the given path into a local one through
 * ResolvePath, which expands a leading home marker and %VARIABLE% tokens.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }

        private string ResolvePath(string path)
        {
            // For example, '~/docs/a.txt' becomes the user profile folder followed by
            // '/docs/a.txt', because Substring(1) keeps the slash.
            if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
            {
                //Replace ~/something with %USERPROFILE%\something in pc.
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
            }

            // Tokens may contain letters, digits, underscores and spaces.
            // Environment.ExpandEnvironmentVariables leaves undefined variables unchanged, so an
            // unknown '%NAME%' stays in the path.
            var re = new Regex(@"(%[a-zA-Z0-9_ ]+%)");
            return re.Replace(path, ResolveEnvironmentVariable);
        }

        private FileInfo ResolvedFileInfo(string filePath)
        {
            return new FileInfo(ResolvePath(filePath));
        }

        public long FileSize(string filePath)
        {
            FileInfo fileInfo = ResolvedFileInfo(filePath);
            // -1 marks a missing file, so callers can tell it apart from an existing empty file of
            // length 0.
            return fileInfo.Exists ? fileInfo.Length : -1;
        }

        public bool FileExists(string filePath)
        {
            return ResolvedFileInfo(filePath).Exists;
        }

        public DateTime FileCreated(string filePath)
        {
            // Neither date query checks existence; for a missing file FileInfo returns its own
            // placeholder time instead of failing.
            return ResolvedFileInfo(filePath).CreationTimeUtc;
        }

        public DateTime FileUpdated(string filePath)
        {
            return ResolvedFileInfo(filePath).LastWriteTimeUtc;
        }

        public string FileVersion(string filePath)
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
            var versionString = new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
            return versionString.ToString();
        }

        public string FileSHA512(string filePath)
        {
            if (FileExists(filePath) == false)
            {
                return null;
            }

            using SHA512 sha512 = SHA512.Create();
            using FileStream stream = File.OpenRead(ResolvePath(filePath));

            // Lowercase hex without separators: the 64 hash bytes become 128 characters.
            return BitConverter.ToString(sha512.ComputeHash(stream)).Replace("-", "").ToLower();
        }

        public virtual bool ProcessRunning(string processName)
        {
            // Uses ProcessList, so overriding that method also changes this result.
            return ProcessList().Contains(processName);
        }

        public virtual ComparableList ProcessList()
        {
            var processList = Process.GetProcesses().Select(p =>
            {
                try
                {
                    // Reading the name of a process that has already exited throws; such entries
                    // become null and are filtered out below.
                    return p.ProcessName;
                }
                catch
                {
                    return null;
                }
            }).Where(p => p != null).ToList();

            return new ComparableList(processList);
        }
        
        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }

        public virtual bool RegExists(string path)
        {
            return false;
        }

        public virtual string RegQuery(string path)
        {
            return null;
        }
    }
}
