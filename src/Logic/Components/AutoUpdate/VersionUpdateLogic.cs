/*
 * Base class for downloading an installer, checking it and then starting the update or handing a
 * start action to listeners. TriggerVersionUpdate calls OnTriggerUpdate, raises Downloading and
 * starts FileDownloader. Completion and errors come back through the downloader events subscribed
 * in the constructor, and every outcome is reported through UpdateStateChanged. Subclasses supply
 * StartUpdating and may override OnTriggerUpdate, VerifyInstaller and OnDownloadComplete.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    [PublicAPI]
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        public abstract bool StartUpdating(out ErrorMessage errorMessage);

        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;

        public event UpdateStateChangedDelegate UpdateStateChanged;

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath) : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        /// <summary>
        /// Handlers are attached at construction, so every download started through this instance
        /// reports back to this object.
        /// </summary>
        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            // The result of OnTriggerUpdate is ignored; TriggerVersionUpdate returns true whatever
            // happens.
            OnTriggerUpdate(url);
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url, forceUpdate);
            return true;
        }

        private void HandleOnDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile)
        {
            // For a cached file only the file name is kept and joined to the temp folder, e.g.
            // "/old/dir/setup.pkg" becomes InstallerDownloadTempPath combined with "setup.pkg".
            var completeFilePath = cachedFile ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath)) : filePath;
            if (!VerifyInstaller(completeFilePath))
            {
                Log.Warn("Installer was downloaded but not verified");
                try
                {
                    // A failed verification deletes the file; only DirectoryNotFoundException is
                    // swallowed here.
                    File.Delete(completeFilePath);
                }
                catch (DirectoryNotFoundException)
                {
                }
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            }
            else
            {
                Log.Info($"Package download finished to '{completeFilePath}'");
                try
                {
                    OnDownloadComplete(completeFilePath);
                }
                catch (Exception e)
                {
                    Log.Error($"Handling the downloaded package failed: {e.Message}");
                    UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                    return;
                }
                // Set before the update starts, so the update stays marked pending when listeners
                // defer starting it.
                SettingsManager.HasPendingVersionUpdate = true;
                if (!forceUpdate)
                {
                    // Not forced: listeners get a Complete result whose delegate is StartUpdating
                    // and whose link is null, and they decide when to call it.
                    UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null));
                    return;
                }
                // Forced: the update starts at once. A failure logs the returned message, or a
                // default text, and raises Error; a success raises nothing here.
                if (!StartUpdating(out ErrorMessage errorMessage))
                {
                    Log.Error(errorMessage?.Message ?? "Automatic software upgrade failed.");
                    UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                }
            }
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        {
        }

        /// <summary>
        /// By default every downloaded file passes verification.
        /// </summary>
        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        private void HandleOnDownloadError(Exception exception)
        {
            // The exception is not logged or passed on; listeners only receive an Error state.
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }

        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }
    }
}
