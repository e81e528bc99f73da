/*
 * Detects connected devices, checks each one and updates their firmware and settings, reporting
 * every step through events that a user interface subscribes to. A USB change calls OnUsbEvent,
 * which adds new ports to deviceList and checks each one in turn: ping, variant, version, then
 * config. Updates either use a local package or download one first. The package is then extracted,
 * uploaded and the config applied again. The updating and processingUsbEvent flags make USB events
 * that arrive during an update or a scan return at once. UpdateUSB is raised afterwards so that
 * the caller can scan again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO.Compression;
using Common.Properties;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common
{
    public class DeviceUpdater
    {
        /// <summary>
        /// Text for the status bar placeholders. UpdateVersion is filled only for the three install
        /// messages, from the package's pkgid. For the other messages it stays null.
        /// </summary>
        public struct StatusBarMessageArgs
        {
            public string ComPort;
            public string UpdateVersion;
        };

        /// <summary>
        /// Names the status bar text that subscribers show. NULL is zero, so a default value of
        /// this enum means no message.
        /// </summary>
        public enum StatusBarMessageEnum
        {
            NULL = 0,
            StatusPinging,
            StatusPingFailed,
            StatusQueryVersion,
            StatusQueryVersionFailed,
            StatusConnectedNoConfig,
            StatusQueryConfig,
            StatusQueryConfigFailed,
            StatusConnected,
            StatusSearchUpdates,
            StatusNoUpdates,
            StatusDownloadUpdate,
            StatusDownloadUpdateFailed,
            StatusDownloadUpdateComplete,
            StatusInstallUpdateFailed,
            StatusExtractUpdate,
            StatusExtractUpdateFailed,
            StatusInstallUpdate,
            StatusInstallUpdateComplete,
            StatusUploadConfigFailed,
            StatusUploadConfig,
            StatusUploadConfigComplete,
        };

        //UI events
        public event Action UpdateUSB = () => { };
        /// <summary>
        /// Each of these events starts with an empty handler, so raising it needs no null check
        /// even when the user interface has not subscribed. Nearly every event carries the port
        /// name first, so a user interface with several device rows can find the right one.
        /// </summary>
        public event Action<string> AddDevice = (a) => { };
        public event Action<string> RemoveDevice = (a) => { };
        public event Action<string> SetProgressBarContinuous = (a) => { };
        public event Action<string> SetProgressBarSpinning = (a) => { };
        public event Action<string, int> SetProgressBarValue = (a, b) => { };
        public event Action<string, int> SetProgressBarMaxValue = (a, b) => { };
        public event Action<string, StatusBarMessageEnum, StatusBarMessageArgs> SetStatusBarMessage = (a, b, c) => { };
        public event Action<string> SetPictureDisconnected = (a) => { };
        public event Action<string> SetPictureConnected = (a) => { };
        public event Action<string, bool> SetUpdateControlsVisible = (a, b) => { };
        public event Action<string, bool> SetUpdateControlsEnabled = (a, b) => { };
        public event Action<string, bool> SetConfigControlsVisible = (a, b) => { };
        public event Action<string, bool> SetConfigControlsEnabled = (a, b) => { };
        public event Action<string, string> SetDeviceVersion = (a, b) => { };
        public event Action<string, string> SetAvailableVersion = (a, b) => { };
        public event Action<string, ConfigUIState> UpdateConfigUI = (a, b) => { };

        //MessageBoxes
        public event Action<string> MessageBoxNewerSoftwareAvailable = (a) => { };
        public event Action MessageBoxMultipleDevices = () => { };
        public event Action<string, string, string> MessageBoxDeviceFoundNewUpdate = (a, b, c) => { };
        public event Action<string> MessageBoxWrongDeviceVariant = (a) => { };

        //state
        private Logger logger;
        /// <summary>
        /// Holds one Device per port. OnUsbEvent adds entries as ports appear and removes them as
        /// ports disappear. The single-device check in checkDeviceConnection_main can also remove
        /// an entry.
        /// </summary>
        private List<Device> deviceList;
        private DeviceConnection deviceConnection;
        private APIConnection apiConnection;
        /// <summary>
        /// Set while an update runs. OnUsbEvent then returns at once, so a device that
        /// re-enumerates during flashing is not removed or checked again halfway through.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Makes OnUsbEvent return at once while a scan is in progress, so two scans never change
        /// deviceList together.
        /// </summary>
        private bool processingUsbEvent;
        /// <summary>
        /// Set by checkDeviceConnection after each device check. If it is set when a scan ends,
        /// UpdateUSB is raised, so the subscriber re-reads the port list and catches changes that
        /// came in meanwhile.
        /// </summary>
        private bool pendingUsbEvent;
        /// <summary>
        /// When set, more than one device may stay connected. Otherwise checkDeviceConnection_main
        /// rejects every device after the first.
        /// </summary>
        public bool developmentMode;
        /// <summary>
        /// Makes status bar texts show the real port name instead of a generic device label.
        /// </summary>
        public bool professionalMode;

        /// <summary>
        /// Gets the shared logger and the shared connections, then starts a check for a newer
        /// version of this program in the background. Construction does not wait for the API calls
        /// to finish.
        /// </summary>
        public DeviceUpdater()
        {
            logger = Logger.GetLogger();
            deviceList = new List<Device>();
            deviceConnection = DeviceConnection.GetConnection();
            apiConnection = APIConnection.GetConnection();
            // The Task constructor takes an Action, so this async lambda runs as async void. The
            // task counts as finished at the lambda's first await that does not complete at once,
            // and nothing waits for the rest.
            Task task = new Task(async () =>
            {
                await apiConnection.CheckAPI();
                ulong NewestGUIVersion = await apiConnection.GetSWVersion();
                string DownloadLink = await apiConnection.GetSWLink();
                ulong CurrentVersion = Utils.VersionFromString("v" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                // A message is shown only when the API gave a valid version and it is strictly
                // newer than this program's assembly version. An unreachable API that returns
                // INVALID_VERSION therefore shows nothing.
                if ((NewestGUIVersion != Utils.INVALID_VERSION) && (NewestGUIVersion > CurrentVersion))
                {
                    MessageBoxNewerSoftwareAvailable(DownloadLink);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Releases the two connections fetched in the constructor. The instance should not be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            deviceConnection.Dispose();
            apiConnection.Dispose();
        }

        /// <summary>
        /// Returns the first tracked device whose port matches exactly, or null when no device
        /// matches.
        /// </summary>
        private Device getDeviceByComPort(string ComPort)
        {
            return deviceList.Find(dev => dev.ComPort.Equals(ComPort));
        }

        /// <summary>
        /// Chooses the placeholder text for StatusBarMessageArgs.ComPort: the port itself, for
        /// example "COM3", in professional mode, otherwise the localized generic device text.
        /// </summary>
        private string getStatusBarMessageComPort(string ComPort)
        {
            return professionalMode ? ComPort : messages.StatusBarDevice;
        }

        /// <summary>
        /// First stage of a device check. It shows a spinner and hides all controls before pinging.
        /// On failure it stops the spinner and leaves all controls hidden, so nothing can be
        /// started on a device that does not answer.
        /// </summary>
        private async Task<Utils.Result> checkDevice_Ping(Device device)
        {
            SetProgressBarSpinning(device.ComPort);
            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusPinging, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
            SetPictureConnected(device.ComPort);
            SetUpdateControlsVisible(device.ComPort, false);
            SetUpdateControlsEnabled(device.ComPort, false);
            SetConfigControlsVisible(device.ComPort, false);
            SetConfigControlsEnabled(device.ComPort, false);
            logger.Print("Pinging " + device.ComPort, true);
            Utils.Result result = await deviceConnection.Ping(device.ComPort);
            if (!result.Success)
            {
                logger.Print("ERROR: Failed to ping " + device.ComPort + ": " + result.Error, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusPingFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                SetPictureConnected(device.ComPort);
                SetUpdateControlsVisible(device.ComPort, false);
                SetUpdateControlsEnabled(device.ComPort, false);
                SetConfigControlsVisible(device.ComPort, false);
                SetConfigControlsEnabled(device.ComPort, false);
            }
            return result;
        }

        /// <summary>
        /// Second stage. The device must report variant 0. Any other value stops the check with the
        /// not-supported message and a message box.
        /// </summary>
        private async Task<Utils.Result> checkDevice_GetVariant(Device device)
        {
            logger.Print("Retrieving mode from " + device.ComPort, true);
            ulong variant = 0;
            Utils.Result<ulong> result = await deviceConnection.GetVariant(device.ComPort);
            // A failed query only logs and returns. Unlike the other stages, it leaves the status
            // bar and progress bar as the ping stage set them.
            if (!result.Success)
            {
                string error = "ERROR: Failed to retrieve device variant from " + device.ComPort + ": \n" + result.TabbedError;
                logger.Print(error, true);
                return Utils.Result.Fail(error);
            }
            // For example, a device that reports variant 1 gets here and is shown with the
            // ping-failed status. It stays in deviceList, but its controls remain hidden.
            if (result.Data != variant)
            {
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusPingFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                string error = messages.MessageBoxConnectedDeviceNotSupported;
                logger.Print(error, true);
                MessageBoxWrongDeviceVariant(error);
                return Utils.Result.Fail(error);
            }
            return Utils.Result.Ok();
        }
        
        /// <summary>
        /// Third stage. It reads the firmware version into device.Version, which later decides
        /// whether an update is offered. It also shows the device version next to the version
        /// available from the API.
        /// </summary>
        private async Task<Utils.Result> checkDevice_GetVersion(Device device)
        {
            SetProgressBarSpinning(device.ComPort);
            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryVersion, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
            SetPictureConnected(device.ComPort);
            SetUpdateControlsVisible(device.ComPort, false);
            SetUpdateControlsEnabled(device.ComPort, false);
            SetConfigControlsVisible(device.ComPort, false);
            SetConfigControlsEnabled(device.ComPort, false);
            logger.Print("Reading version from " + device.ComPort, true);
            Utils.Result<ulong> result = await deviceConnection.GetVersion(device.ComPort);
            // When the version cannot be read, all controls stay hidden. Without a known version
            // the update path has nothing to compare against.
            if (!result.Success)
            {
                logger.Print("ERROR: Failed to read version from " + device.ComPort + ": " + result.Error, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryVersionFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                SetPictureConnected(device.ComPort);
                SetUpdateControlsVisible(device.ComPort, false);
                SetUpdateControlsEnabled(device.ComPort, false);
                SetConfigControlsVisible(device.ComPort, false);
                SetConfigControlsEnabled(device.ComPort, false);
                return Utils.Result.Fail(result.Error);
            }
            device.Version = result.Data;
            logger.Print("Successfully read version from " + device.ComPort + ": " + Utils.VersionToString(device.Version), true);
            SetPictureConnected(device.ComPort);
            SetUpdateControlsVisible(device.ComPort, false);
            SetUpdateControlsEnabled(device.ComPort, false);
            SetConfigControlsVisible(device.ComPort, false);
            SetConfigControlsEnabled(device.ComPort, false);
            SetDeviceVersion(device.ComPort, Utils.VersionToString(device.Version));
            // Asks the API again on every check. The shown value is whatever GetFWVersion returns
            // at this moment, which may be INVALID_VERSION formatted as text.
            SetAvailableVersion(device.ComPort, Utils.VersionToString(await apiConnection.GetFWVersion()));
            return Utils.Result.Ok();
        }
        
        /// <summary>
        /// Last stage. It reads the device config through a temporary XML file, parses it into
        /// device.config and shows it in the config controls. From this stage on the update
        /// controls are visible. On failure they stay visible and are enabled, so a device with an
        /// unreadable config can still be updated.
        /// </summary>
        private async Task<Utils.Result> checkDevice_GetConfig(Device device)
        {
            SetProgressBarSpinning(device.ComPort);
            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryConfig, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
            SetPictureConnected(device.ComPort);
            SetUpdateControlsVisible(device.ComPort, true);
            SetUpdateControlsEnabled(device.ComPort, false);
            SetConfigControlsVisible(device.ComPort, false);
            SetConfigControlsEnabled(device.ComPort, false);
            logger.Print("Reading config from " + device.ComPort, true);
            Utils.Result<string> result = await deviceConnection.GetConfig(device.ComPort);
            if (!result.Success)
            {
                logger.Print("ERROR: Failed to read config from " + device.ComPort, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryConfigFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                SetPictureConnected(device.ComPort);
                SetUpdateControlsVisible(device.ComPort, true);
                SetUpdateControlsEnabled(device.ComPort, true);
                SetConfigControlsVisible(device.ComPort, false);
                SetConfigControlsEnabled(device.ComPort, false);
                return Utils.Result.Fail(result.Error);
            }
            // result.Data is the path of the temporary XML file written by GetConfig, not the XML
            // text itself.
            Utils.Result<DeviceConfig> configResult = DeviceConfig.FromXML(result.Data);
            // The file is deleted before the parse result is checked, so it is removed whether or
            // not the XML was valid.
            File.Delete(result.Data); //config file is temporary
            if (!configResult.Success)
            {
                logger.Print("ERROR: Failure during validating config:\n" + configResult.TabbedError, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusQueryConfigFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                SetPictureConnected(device.ComPort);
                SetUpdateControlsVisible(device.ComPort, true);
                SetUpdateControlsEnabled(device.ComPort, true);
                SetConfigControlsVisible(device.ComPort, false);
                SetConfigControlsEnabled(device.ComPort, false);
                return Utils.Result.Fail(configResult.Error);
            }
            // The parsed config is kept on the device. UploadConfig edits it, and
            // updateFromLocal_main uploads it again after flashing.
            device.config = configResult.Data;
            logger.Print("Successfully read device config from " + device.ComPort, true);
            SetProgressBarContinuous(device.ComPort);
            SetProgressBarMaxValue(device.ComPort, 100);
            SetProgressBarValue(device.ComPort, 100);
            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusConnected, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
            SetPictureConnected(device.ComPort);
            SetUpdateControlsVisible(device.ComPort, true);
            SetUpdateControlsEnabled(device.ComPort, true);
            SetConfigControlsVisible(device.ComPort, true);
            SetConfigControlsEnabled(device.ComPort, true);
            UpdateConfigUI(device.ComPort, device.config.GetUIState());
            // ResetConfig finds the device by port in deviceList and pushes device.config to the
            // user interface.
            await ResetConfig(device.ComPort);
            return Utils.Result.Ok();
        }

        /// <summary>
        /// Runs the four check stages in order and stops at the first failure, returning its error.
        /// When all pass and the API offers newer firmware, it asks the user about updating.
        /// </summary>
        private async Task<Utils.Result> checkDeviceConnection_main(Device device)
        {
            if (device == null)
            {
                return Utils.Result.Fail("No device provided");
            }
            // The device was already added to deviceList by OnUsbEvent, so a count above one means
            // another device is tracked. For example, when COM3 and COM4 appear in one scan, COM3
            // is added and its check runs up to its first await with a count of 1 and passes. COM4
            // is then added, sees a count of 2, and is removed again.
            if ((deviceList.Count > 1) && (developmentMode == false))
            {
                RemoveDevice(device.ComPort);
                deviceList.Remove(device);
                MessageBoxMultipleDevices();
                return Utils.Result.Fail("Multiple devices connected");
            }
            Utils.Result pingResult = await checkDevice_Ping(device);
            if (!pingResult.Success)
            {
                return Utils.Result.Fail(pingResult.Error);
            }
            Utils.Result getModeResult = await checkDevice_GetVariant(device);
            if (!getModeResult.Success)
            {
                return Utils.Result.Fail(getModeResult.Error);
            }
            Utils.Result getVersionResult = await checkDevice_GetVersion(device);
            if (!getVersionResult.Success)
            {
                return Utils.Result.Fail(getVersionResult.Error);
            }
            Utils.Result getConfigResult = await checkDevice_GetConfig(device);
            if (!getConfigResult.Success)
            {
                return Utils.Result.Fail(getConfigResult.Error);
            }
            await apiConnection.CheckAPI();
            ulong availableVersion = await apiConnection.GetFWVersion();
            // For example, a device at 0x01020304 with 0x01020400 available gets the prompt. An
            // equal or higher device version, or an invalid available version, gets none.
            if ((device.Version < availableVersion) && (availableVersion != Utils.INVALID_VERSION))
            {
                MessageBoxDeviceFoundNewUpdate(device.ComPort, messages.DeviceConnect, messages.DeviceFound);
            }
            return Utils.Result.Ok();
        }
        
        /// <summary>
        /// Wraps a device check for use in Task.WhenAll. It logs any failure instead of returning
        /// it, and marks that a new scan is wanted once the current one ends.
        /// </summary>
        private async Task checkDeviceConnection(Device device)
        {
            Utils.Result result = await checkDeviceConnection_main(device);
            if (!result.Success)
            {
                logger.Print(result.Error, true);
            }
            pendingUsbEvent = true;
        }

        /// <summary>
        /// Matches the current port names against deviceList. It removes devices whose ports are
        /// gone and adds and checks devices on new ports. All checks for one scan run together with
        /// an API check, and the method waits for all of them before clearing processingUsbEvent.
        /// </summary>
        public async Task OnUsbEvent(List<string> ConnectedDeviceList)
        {
            if (processingUsbEvent)
            {
                return;
            }
            if (updating)
            {
                return;
            }
            processingUsbEvent = true;
            // Cleared before any check starts, so only checks that belong to this scan can ask for
            // another one.
            pendingUsbEvent = false;
            logger.Print("Started updating USB devices", true);
            List<string> devicesToAdd;
            List<Device> devicesToRemove;
            if (ConnectedDeviceList.Count > 0)
            {
                // Ports are compared by exact string equality. With tracked COM3 and connected
                // ports COM3 and COM5, COM5 is added and nothing is removed.
                devicesToAdd = ConnectedDeviceList.Where(ConnectedDevice => !deviceList.Any(SavedDevice => SavedDevice.ComPort.Equals(ConnectedDevice))).ToList();
                devicesToRemove = deviceList.Where(SavedDevice => !ConnectedDeviceList.Any(ConnectedDevice => SavedDevice.ComPort.Equals(ConnectedDevice))).ToList();
            }
            else
            {
                devicesToAdd = ConnectedDeviceList.ToList();
                devicesToRemove = deviceList.ToList();
            }
            foreach (Device deviceToRemove in devicesToRemove)
            {
                if (deviceToRemove == null)
                {
                    continue;
                }
                // A device whose port is still busy, for example during an upload, is kept. It is
                // removed in a later scan once the port is free.
                if (!deviceConnection.IsBusy(deviceToRemove.ComPort))
                {
                    RemoveDevice(deviceToRemove.ComPort);
                    deviceList.Remove(deviceToRemove);
                    logger.Print(deviceToRemove.ComPort + " has been removed", true);
                }
            }
            List<Task> taskList = new List<Task>();
            taskList.Add(apiConnection.CheckAPI());
            foreach (string DeviceToAdd in devicesToAdd)
            {
                logger.Print(DeviceToAdd + " found, checking device", true);
                // The device is added before its check starts, because the multiple-device rule in
                // checkDeviceConnection_main counts deviceList.
                Device device = new Device(DeviceToAdd);
                deviceList.Add(device);
                AddDevice(DeviceToAdd);
                taskList.Add(checkDeviceConnection(device));
            }
            await Task.WhenAll(taskList);
            logger.Print("Finished updating USB devices", true);
            processingUsbEvent = false;
            if (pendingUsbEvent)
            {
                // Asks the subscriber to call OnUsbEvent again with a fresh port list. Events that
                // were dropped while this scan ran are handled that way.
                UpdateUSB();
            }
        }

        /// <summary>
        /// Returns the path of a firmware package for the port. If the package downloaded earlier
        /// is at least as new as the API's firmware version, it is used without downloading.
        /// Otherwise the newest package is downloaded while download progress moves the progress
        /// bar from 0 to 100.
        /// </summary>
        private async Task<Utils.Result<string>> searchForNewUpdate_main(string ComPort)
        {
            // DownloadProgressChanged is shared by all ports. The id filter keeps another port's
            // download from moving this port's bar.
            APIConnection.ProgressChangedHandler progressChangedDelegate = delegate (string id, int percentage)
            {
                if (id == ComPort)
                {
                    SetProgressBarValue(ComPort, percentage);
                }
            };
            SetProgressBarSpinning(ComPort);
            SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusSearchUpdates, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
            await apiConnection.CheckAPI();
            Utils.Result<ulong> downloadedVersion = await apiConnection.GetDownloadedVersion();
            // A failed version lookup, for example when nothing has been downloaded yet, counts as
            // updates being available and leads to a download.
            bool noUpdates = downloadedVersion.Success;
            if (noUpdates)
            {
                // For example, with 0x01020304 downloaded and 0x01020304 available, the result is
                // true and no download is made. With 0x01020500 available it is false and the
                // package is downloaded.
                noUpdates = (await apiConnection.GetFWVersion()) <= downloadedVersion.Data;
            }
            if (noUpdates)
            {
                SetProgressBarContinuous(ComPort);
                SetProgressBarValue(ComPort, 0);
                SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusNoUpdates, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
                logger.Print("No updates found", true);
                // Hands on the package downloaded before, without downloading it again.
                return await apiConnection.GetLatestUpdate(ComPort);
            }
            SetAvailableVersion(ComPort, Utils.VersionToString(await apiConnection.GetFWVersion()));
            SetProgressBarContinuous(ComPort);
            SetProgressBarValue(ComPort, 0);
            SetProgressBarMaxValue(ComPort, 100);
            SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusDownloadUpdate, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
            // Subscribed only for the length of the download and unsubscribed right after it, so
            // the closure over ComPort does not stay attached to the connection.
            apiConnection.DownloadProgressChanged += progressChangedDelegate;
            Utils.Result<string> result = await apiConnection.GetLatestUpdate(ComPort);
            apiConnection.DownloadProgressChanged -= progressChangedDelegate;
            if (!result.Success)
            {
                logger.Print(result.Error, true);
                SetProgressBarContinuous(ComPort);
                SetProgressBarValue(ComPort, 0);
                SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusDownloadUpdateFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
                return Utils.Result<string>.Fail("Failure during update download:\n" + result.Error);
            }
            SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusDownloadUpdateComplete, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
            return Utils.Result<string>.Ok(result.Data);
        }

        /// <summary>
        /// Checks for or downloads the newest package without installing it. It offers the update
        /// if the tracked device on this port is older than the available firmware.
        /// </summary>
        public async Task SearchForNewUpdate(string ComPort)
        {
            Utils.Result<string> result = await searchForNewUpdate_main(ComPort);
            if (!result.Success)
            {
                logger.Print(result.Error, true);
            }
            else if (getDeviceByComPort(ComPort).Version < (await apiConnection.GetFWVersion()))
            {
                MessageBoxDeviceFoundNewUpdate(ComPort, messages.SearchForUpdate, "");
            }
        }

        /// <summary>
        /// Describes an extracted package. mainDir is the temporary root to delete afterwards,
        /// binDir is the single update_bin folder within it, and pkgid is the package number read
        /// from pkgid.txt.
        /// </summary>
        private struct UpdateInfo
        {
            public string mainDir;
            public string binDir;
            public ulong pkgid;
            /// <summary>
            /// Counts the .raw and .cau files in each direct subfolder of binDir/configs/prompts.
            /// Files lying directly in prompts or nested more deeply are not counted. A missing
            /// folder gives 0. For example, subfolders holding 3 .raw and 2 .cau files give 5.
            /// </summary>
            public int getNumPrompts()
            {
                string promptsBaseDir = Path.Combine(binDir, "configs");
                promptsBaseDir = Path.Combine(promptsBaseDir, "prompts");
                int numPrompts = 0;
                if (Directory.Exists(promptsBaseDir))
                {
                    foreach (string promptCategoryDir in Directory.GetDirectories(promptsBaseDir))
                    {
                        foreach (string promptFile in Directory.GetFiles(promptCategoryDir, "*.raw"))
                        {
                            numPrompts++;
                        }
                        foreach (string promptFile in Directory.GetFiles(promptCategoryDir, "*.cau"))
                        {
                            numPrompts++;
                        }
                    }
                }
                return numPrompts;
            }
        };

        /// <summary>
        /// Unpacks the zip into a new temporary folder and finds the update_bin folder and its
        /// pkgid. It contains no await, so it runs to the end synchronously on the caller's thread.
        /// Every failure path deletes the temporary folder when one was created.
        /// </summary>
        private async Task<Utils.Result<UpdateInfo>> update_Extract(string zipFilePath)
        {
            logger.Print("Exrtracting " + zipFilePath, true);
            string tempExtractionPath = null;
            string extractedBinDir = null;
            ulong pkgid = 0;
            try
            {
                // GetTempFileName creates an empty file with a unique name. Replacing that file
                // with a folder of the same name gives a unique extraction folder.
                tempExtractionPath = Path.GetTempFileName();
                File.Delete(tempExtractionPath);
                Directory.CreateDirectory(tempExtractionPath);
                using (FileStream fs = new FileStream(zipFilePath, FileMode.Open))
                {
                    using (ZipArchive archive = new ZipArchive(fs))
                    {
                        foreach (ZipArchiveEntry fileEntry in archive.Entries)
                        {
                            // Skips entries with the listed extensions, macOS metadata under
                            // __MACOSX/, and folder entries, which have an empty Name. Folders are
                            // created on demand from the file paths instead.
                            if (fileEntry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                fileEntry.FullName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
                                fileEntry.FullName.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
                                fileEntry.FullName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                                fileEntry.FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ||
                                fileEntry.FullName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ||
                                fileEntry.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal) ||
                                fileEntry.Name.Length == 0)
                            {
                                continue;
                            }
                            // GetFullPath resolves ".." segments. An entry named "../x.bin"
                            // therefore points to the parent of the temporary folder and is
                            // rejected by the check below.
                            string destinationPath = Path.GetFullPath(Path.Combine(tempExtractionPath, fileEntry.FullName));

                            // Extraced files are checked so that the extraction path is still the extraction directory
                            if (!destinationPath.StartsWith(tempExtractionPath, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            // We have already made sure, that the directory structure is still valid using the previous lines.
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            // File.Create overwrites, so when two entries map to the same path,
                            // the later one in the archive wins.
                            using (FileStream destinationStream = File.Create(destinationPath))
                            using (Stream strm = fileEntry.Open())
                            {
                                strm.CopyTo(destinationStream);
                            }
                        }
                    }
                }
                logger.Print("Extracted into: " + tempExtractionPath, true);
                // Exactly one update_bin folder must exist anywhere in the tree. None, or several
                // (for example a package zipped twice inside itself), counts as an unknown layout.
                string[] BinDirs = Directory.GetDirectories(tempExtractionPath, "update_bin", SearchOption.AllDirectories);
                if (BinDirs.Length != 1)
                {
                    string error = "ERROR: unknown update file structure";
                    logger.Print(error, true);
                    Directory.Delete(tempExtractionPath, true);
                    return Utils.Result<UpdateInfo>.Fail(error);
                }
                extractedBinDir = BinDirs[0];
                // A missing pkgid.txt throws, and the catch below deletes the extracted files. An
                // empty file leaves pkgid at 0.
                using (StreamReader sr = new StreamReader(Path.Combine(extractedBinDir, "pkgid.txt")))
                {
                    string line;
                    if ((line = sr.ReadLine()) != null)
                    {
                        // Read as hexadecimal into 32 bits. For example, "01020304" gives
                        // 0x01020304, and a value wider than 32 bits throws.
                        pkgid = Convert.ToUInt32(line, 16);
                        logger.Print(String.Format("Extraced pkgid: {0}", pkgid), true);
                    }
                }
            }
            catch (Exception ex)
            {
                string error = "ERROR during processing update file (" + ex.Message + ")";
                logger.Print(error, true);
                if (tempExtractionPath != null)
                {
                    Directory.Delete(tempExtractionPath, true);
                }
                return Utils.Result<UpdateInfo>.Fail(error);
            }
            return Utils.Result<UpdateInfo>.Ok(new UpdateInfo { mainDir = tempExtractionPath, binDir = extractedBinDir, pkgid = pkgid });
        }

        /// <summary>
        /// Flashes the extracted package to the device. On success it stores and shows the version
        /// the device reports afterwards. The progress bar's maximum is the prompt count plus a
        /// fixed number of steps from DeviceConnection, and each upload progress event for this
        /// port adds one.
        /// </summary>
        private async Task<Utils.Result> update_UploadUpdate(Device device, UpdateInfo updateInfo)
        {
            int updateProgress = 0;
            Action<string> progressChangedDelegate = delegate (string id)
            {
                if (id == device.ComPort)
                {
                    SetProgressBarValue(device.ComPort, ++updateProgress);
                }
            };
            SetProgressBarContinuous(device.ComPort);
            // For example, 5 prompt files give a maximum of 5 plus
            // PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS, so each prompt upload fills one
            // step.
            SetProgressBarMaxValue(device.ComPort, updateInfo.getNumPrompts() + DeviceConnection.PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS);
            SetProgressBarValue(device.ComPort, updateProgress);
            deviceConnection.UploadProgressOnPort += progressChangedDelegate;
            // The current device.Version is passed along with the package, so the upload can take
            // the version the device is starting from into account.
            Utils.Result<ulong> result = await deviceConnection.UploadUpdate(device.ComPort, device.Version, updateInfo.binDir, updateInfo.pkgid);
            deviceConnection.UploadProgressOnPort -= progressChangedDelegate;
            if (!result.Success)
            {
                string error = result.Error;
                logger.Print(error, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusInstallUpdateFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort), UpdateVersion = Utils.VersionToString(updateInfo.pkgid) });
                return Utils.Result.Fail(error);
            }
            device.Version = result.Data;
            SetDeviceVersion(device.ComPort, Utils.VersionToString(device.Version));
            return Utils.Result.Ok();
        }

        /// <summary>
        /// Installs a package file: extract, upload, delete the extracted files, then restore the
        /// settings. When a config was read earlier, it is uploaded to the updated device.
        /// Otherwise the config is read from it for the first time.
        /// </summary>
        private async Task<Utils.Result> updateFromLocal_main(string ComPort, string filePath)
        {
            SetProgressBarSpinning(ComPort);
            SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusExtractUpdate, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
            Utils.Result<UpdateInfo> extractResult = await update_Extract(filePath);
            if (!extractResult.Success)
            {
                string extractError = "Extraction failed: " + extractResult.Error;
                logger.Print(extractError, true);
                SetProgressBarContinuous(ComPort);
                SetProgressBarValue(ComPort, 0);
                SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusExtractUpdateFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort) });
                return Utils.Result.Fail(extractError);
            }
            SetProgressBarContinuous(ComPort);
            SetProgressBarValue(ComPort, 0);
            SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusInstallUpdate, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort), UpdateVersion = Utils.VersionToString(extractResult.Data.pkgid) });
            Device device = getDeviceByComPort(ComPort);
            Utils.Result updateResult = await update_UploadUpdate(device, extractResult.Data);
            // Runs whether or not the upload succeeded, so the extracted files never outlive this
            // call.
            Directory.Delete(extractResult.Data.mainDir, true);
            // The failure status bar text was already set inside update_UploadUpdate, so only the
            // progress bar is reset here.
            if (!updateResult.Success)
            {
                string updateError = "Update failed: " + updateResult.Error;
                logger.Print(updateError, true);
                SetProgressBarContinuous(ComPort);
                SetProgressBarValue(ComPort, 0);
                return Utils.Result.Fail(updateError);
            }
            SetProgressBarContinuous(ComPort);
            SetProgressBarMaxValue(ComPort, 100);
            SetProgressBarValue(ComPort, 100);
            SetStatusBarMessage(ComPort, StatusBarMessageEnum.StatusInstallUpdateComplete, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(ComPort), UpdateVersion = Utils.VersionToString(extractResult.Data.pkgid) });
            // Uploading the earlier config keeps the user's settings across the firmware change.
            if (device.config != null)
            {
                return await uploadConfig_UploadConfig(device);
            }
            else
            {
                return await checkDevice_GetConfig(device);
            }
        }

        /// <summary>
        /// Public entry for installing a chosen package file. It blocks USB scans and disables the
        /// controls while it runs. It then asks for a rescan, because USB events during the update
        /// were dropped.
        /// </summary>
        public async Task<Utils.Result> UpdateFromLocal(string ComPort, string filePath)
        {
            updating = true;

            SetConfigControlsEnabled(ComPort, false);
            SetUpdateControlsEnabled(ComPort, false);
            Utils.Result updateResult = await updateFromLocal_main(ComPort, filePath);
            updating = false;
            SetConfigControlsEnabled(ComPort, true);
            SetUpdateControlsEnabled(ComPort, true);
            UpdateUSB();
            return updateResult;
        }
        
        /// <summary>
        /// Download-and-install path: the package path from searchForNewUpdate_main is passed to
        /// updateFromLocal_main. An error from either step is returned unchanged.
        /// </summary>
        private async Task<Utils.Result> updateDevice_main(string ComPort)
        {
            Utils.Result<string> downloadResult = await searchForNewUpdate_main(ComPort);
            if (!downloadResult.Success)
            {
                return Utils.Result.Fail(downloadResult.Error);
            }
            Utils.Result updateResult = await updateFromLocal_main(ComPort, downloadResult.Data);
            if (!updateResult.Success)
            {
                return Utils.Result.Fail(updateResult.Error);
            }
            return Utils.Result.Ok();
        }

        /// <summary>
        /// Public entry for downloading and installing the newest firmware. It uses the same flag
        /// and controls handling as UpdateFromLocal, but it does not return the result.
        /// </summary>
        public async Task UpdateDevice(string ComPort)
        {
            updating = true;

            SetConfigControlsEnabled(ComPort, false);
            SetUpdateControlsEnabled(ComPort, false);
            await updateDevice_main(ComPort);
            updating = false;
            SetConfigControlsEnabled(ComPort, true);
            SetUpdateControlsEnabled(ComPort, true);
            UpdateUSB();
        }

        /// <summary>
        /// Writes device.config to a temporary XML file and uploads it. The file is deleted once
        /// the upload returns. On success the config controls are reset to the uploaded values and
        /// the progress bar is filled.
        /// </summary>
        private async Task<Utils.Result> uploadConfig_UploadConfig(Device device)
        {
            string tempFile = null;
            try
            {
                tempFile = Path.GetTempFileName();
            }
            catch (Exception ex)
            {
                if (tempFile != null)
                {
                    File.Delete(tempFile);
                }
                logger.Print("Failed to create a temporary file: " + ex.Message, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusUploadConfigFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                return Utils.Result.Fail("Failed to create a temporary file: " + ex.Message);
            }
            // The config is saved only after the temporary file name was obtained, so the catch
            // above handles just the file creation.
            device.config.SaveXML(tempFile);
            SetProgressBarSpinning(device.ComPort);
            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusUploadConfig, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
            Utils.Result uploadResult = await deviceConnection.UploadConfig(device.ComPort, tempFile);
            if (tempFile != null)
            {
                File.Delete(tempFile);
            }
            if (!uploadResult.Success)
            {
                logger.Print("Failed to upload config to the device: " + uploadResult.Error, true);
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusUploadConfigFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                return Utils.Result.Fail("Failed to upload config to the device: " + uploadResult.Error);
            }
            await ResetConfig(device.ComPort);
            SetProgressBarContinuous(device.ComPort);
            SetProgressBarMaxValue(device.ComPort, 100);
            SetProgressBarValue(device.ComPort, 100);
            SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusUploadConfigComplete, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
            return Utils.Result.Ok();
        }

        /// <summary>
        /// Applies values from the user interface to the device's config and uploads it. When the
        /// device firmware is older than the available version, the device is updated first. The
        /// config is copied before any change, so a failed upload can restore it in memory.
        /// </summary>
        public async Task UploadConfig(string ComPort, ConfigUIState UI)
        {
            Device device = getDeviceByComPort(ComPort);
            DeviceConfig backupConfig = DeviceConfig.Copy(device.config);
            SetConfigControlsEnabled(ComPort, false);
            SetUpdateControlsEnabled(ComPort, false);
            // A null UI skips reading and uploads the stored config as it is. If reading fails,
            // the controls are enabled again and nothing is sent.
            if (UI != null && !device.config.ReadFromUI(UI).Success)
            {
                SetProgressBarContinuous(device.ComPort);
                SetProgressBarValue(device.ComPort, 0);
                SetStatusBarMessage(device.ComPort, StatusBarMessageEnum.StatusUploadConfigFailed, new StatusBarMessageArgs { ComPort = getStatusBarMessageComPort(device.ComPort) });
                SetConfigControlsEnabled(ComPort, true);
                SetUpdateControlsEnabled(ComPort, true);
                return;
            }
            if(device.Version < (await apiConnection.GetFWVersion()))
            {
                //if device not up to date, set flag that we are in the middle of an update
                //it will prevent race conditions where late usb events could mess things up
                updating = true;
                // updateDevice_main itself uploads device.config after flashing when the device
                // already had one, so with a successful update the edited config has been sent
                // once before the upload below.
                Utils.Result updateResult = await updateDevice_main(ComPort);
                updating = false;
                if (!updateResult.Success)
                {
                    SetConfigControlsEnabled(ComPort, true);
                    SetUpdateControlsEnabled(ComPort, true);
                    UpdateUSB(); //race condition with USB code, need to update to ensure we don't have a deadlock
                    return;
                }
            }
            Utils.Result result = await uploadConfig_UploadConfig(device);
            if (!result.Success)
            {
                logger.Print(result.Error, true);
                // Only the in-memory copy is restored. The device keeps whatever it had before the
                // failed upload.
                device.config.FromConfig(backupConfig); //on failure revert the config to what it was before
            }
            SetConfigControlsEnabled(ComPort, true);
            SetUpdateControlsEnabled(ComPort, true);
            UpdateUSB();
        }

        /// <summary>
        /// Shows the stored config again in the config controls, replacing any unsaved edits. An
        /// unknown port does nothing. It contains no await, so it finishes synchronously.
        /// </summary>
        public async Task ResetConfig(string ComPort)
        {
            Device device = getDeviceByComPort(ComPort);
            if (device == null)
            {
                return;
            }
            UpdateConfigUI(ComPort, device.config.GetUIState());
        }

        public string GetDeviceVersion()
        {
            string deviceVersion;
            if (deviceList.Count > 1)
            {
                deviceVersion = messages.Multiple;
            }
            else if (deviceList.Count == 1)
            {
                Device connectedDevice = deviceList[0];
                if (connectedDevice.Version == Utils.INVALID_VERSION)
                {
                    deviceVersion = "N/A";
                }
                else
                {
                    deviceVersion = ((connectedDevice.Version >> 24) & 0xFF).ToString() + "." + ((connectedDevice.Version >> 16) & 0xFF).ToString() + "." + ((connectedDevice.Version >> 8) & 0xFF).ToString() + "." + (connectedDevice.Version & 0xFF).ToString();
                }
            }
            else
            {
                deviceVersion = "--";
            }
            return messages.DeviceSwVersion + ": " + deviceVersion;
        }

        public string GetUpdateVersion()
        {
            Task<ulong> getFWVersionTask = apiConnection.GetFWVersion();
            getFWVersionTask.Wait();
            string updateVersion;
            ulong availableVersion = getFWVersionTask.Result;
            if (apiConnection != null)
            {
                updateVersion = ((availableVersion >> 24) & 0xFF).ToString() + "." + ((availableVersion >> 16) & 0xFF).ToString() + "." + ((availableVersion >> 8) & 0xFF).ToString() + "." + (availableVersion & 0xFF).ToString();
            }
            else
            {
                updateVersion = "--";
            }
            return messages.AvailableVersion + ": " + updateVersion;
        }
    }
}
