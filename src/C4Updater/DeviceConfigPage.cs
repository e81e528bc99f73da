/*
 * Presents one device as a user control with an update tab, a settings tab, a status bar and a
 * picture. Outside code drives the display through the public Set* and Update* methods, and user
 * clicks go back out as events carrying Id. A private configChanged flag, set by the change
 * handlers that BindFunctions attaches to every settings control, decides through
 * SetConfigControlsEnabled whether Upload and Revert can be pressed. UpdateUIFromConfig loads
 * values without leaving that flag set. The status message and its arguments are kept so that
 * UpdateLanguage can render them again in a new language.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Common;
using C4updater;

namespace C4Updater
{
    public partial class DeviceConfigPage : UserControl
    {
        // string indentifier of how to address this device
        public string Id;

        // Page events
        public event Action<string> SearchUpdatesButtonPressed = id => { };
        /// <summary>
        /// Like the event above, each event starts with an empty handler, so the click methods can
        /// raise it without a null check even when nothing has subscribed.
        /// </summary>
        public event Action<string, string> UpdateFromLocalButtonPressed = (id, fileName) => { };
        public event Action<string> UpdateDeviceButtonPressed = id => { };
        public event Action<string> ResetButtonPressed = id => { };
        /// <summary>
        /// The state passed here is a fresh snapshot of the settings controls built by getUIState.
        /// </summary>
        public event Action<string, ConfigUIState> UploadConfigButtonPressed = (id, state) => { };

        /// <summary>
        /// Kept so _updateProfessionalMode can combine it with professionalMode.
        /// </summary>
        private bool UpdateControlsVisible = true;
        /// <summary>
        /// Kept so the configChanged setter can recompute the buttons with the most recent enabled
        /// state.
        /// </summary>
        private bool configControlsEnabled = true;

        /// <summary>
        /// The message and its arguments are stored, not just shown, so updateStatusBar can rebuild
        /// the text after a language change.
        /// </summary>
        private DeviceUpdater.StatusBarMessageEnum StatusBarMessage;
        private DeviceUpdater.StatusBarMessageArgs StatusBarArgs;

        public DeviceConfigPage()
        {
            // InitializeComponent must come first, because every later step uses the controls it
            // creates.
            InitializeComponent();
            EnableAutoSize();
            BindFunctions();
            UpdateLanguage();
        }

        // called by device updater to make the display visible.
        public void SetControlsVisible(bool visible)
        {
            // Picture is left alone, so the connect images still show while the rest is hidden.
            StatusBarProgress.Visible = visible;
            StatusBarLabel.Visible = visible;
            MainTabs.Visible = visible;
        }

        // called by device updater to set the progress bar to continuous mode
        public void SetProgressBarContinuous()
        {
            StatusBarProgress.Style = ProgressBarStyle.Continuous;
        }

        // called by device updater to make the progress bar change its value.
        public void SetProgressBarSpinning()
        {
            StatusBarProgress.Style = ProgressBarStyle.Marquee;
        }

        // called by device updater to change the value of the progress bar.
        public void SetProgressBarValue(int value)
        {
            // WinForms throws if value lies outside Minimum..Maximum, so when raising the range,
            // call SetProgressBarMaxValue first.
            StatusBarProgress.Value = value;
        }

        // called by device updater to change the max value of the progress bar.
        public void SetProgressBarMaxValue(int value)
        {
            StatusBarProgress.Maximum = value;
        }

        /// <summary>
        /// Maps the stored enum to a localized format string, then fills in the stored arguments.
        /// </summary>
        private void updateStatusBar()
        {
            string statusBarMessage;
            switch (StatusBarMessage)
            {
                case DeviceUpdater.StatusBarMessageEnum.StatusPinging:
                    statusBarMessage = Common.Properties.messages.StatusPinging; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusPingFailed:
                    statusBarMessage = Common.Properties.messages.StatusPingFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusQueryVersion:
                    statusBarMessage = Common.Properties.messages.StatusQueryVersion; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusQueryVersionFailed:
                    statusBarMessage = Common.Properties.messages.StatusQueryVersionFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusConnectedNoConfig:
                    statusBarMessage = Common.Properties.messages.StatusConnectedNoConfig; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusQueryConfig:
                    statusBarMessage = Common.Properties.messages.StatusQueryConfig; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusQueryConfigFailed:
                    statusBarMessage = Common.Properties.messages.StatusQueryConfigFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusConnected:
                    statusBarMessage = Common.Properties.messages.StatusConnected; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusSearchUpdates:
                    statusBarMessage = Common.Properties.messages.StatusSearchUpdates; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusNoUpdates:
                    statusBarMessage = Common.Properties.messages.StatusNoUpdates; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusDownloadUpdate:
                    statusBarMessage = Common.Properties.messages.StatusDownloadUpdate; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusDownloadUpdateFailed:
                    statusBarMessage = Common.Properties.messages.StatusDownloadUpdateFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusDownloadUpdateComplete:
                    statusBarMessage = Common.Properties.messages.StatusDownloadUpdateComplete; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusInstallUpdateFailed:
                    statusBarMessage = Common.Properties.messages.StatusInstallUpdateFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusExtractUpdate:
                    statusBarMessage = Common.Properties.messages.StatusExtractUpdate; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusExtractUpdateFailed:
                    statusBarMessage = Common.Properties.messages.StatusExtractUpdateFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusInstallUpdate:
                    statusBarMessage = Common.Properties.messages.StatusInstallUpdate; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusInstallUpdateComplete:
                    statusBarMessage = Common.Properties.messages.StatusInstallUpdateComplete; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusUploadConfigFailed:
                    statusBarMessage = Common.Properties.messages.StatusUploadConfigFailed; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusUploadConfig:
                    statusBarMessage = Common.Properties.messages.StatusUploadConfig; break;
                case DeviceUpdater.StatusBarMessageEnum.StatusUploadConfigComplete:
                    statusBarMessage = Common.Properties.messages.StatusUploadConfigComplete; break;
                // An unknown message gives an empty status line.
                default: statusBarMessage = ""; break;
            }
            // Argument {0} is the COM port and {1} the update version. A template may use either
            // one or neither, since unused arguments are ignored; for example, a template "{0}:
            // {1}" with "COM3" and "2.1" renders "COM3: 2.1".
            statusBarMessage = String.Format(statusBarMessage, StatusBarArgs.ComPort, StatusBarArgs.UpdateVersion);
            StatusBarLabel.Text = statusBarMessage;
        }

        // called by device updater to change the value of the status bar message
        public void SetStatusBarMessage(DeviceUpdater.StatusBarMessageEnum Message, DeviceUpdater.StatusBarMessageArgs Args)
        {
            // Storing before rendering lets UpdateLanguage repeat the same message later.
            StatusBarMessage = Message;
            StatusBarArgs = Args;
            updateStatusBar();
        }

        // called by device updater to display a connected image
        public void SetPictureConnected()
        {
            Picture.Image = global::C4updater.Properties.Resources.C4_connected_usb;
        }

        // called by device updater to display a please connect image.
        public void SetPictureDisconnected()
        {
            Picture.Image = global::C4updater.Properties.Resources.C4_please_connect_usb;
        }

        // called by device updater to hide the version from the device
        public void SetUpdateControlsVisible(bool visible)
        {
            // Stored so that later professional mode changes still respect it.
            UpdateControlsVisible = visible;
            DeviceVersionPanel.Visible = UpdateControlsVisible;
            AvailableVersionPanel.Visible = UpdateControlsVisible;

            SearchForUpdatesButton.Visible = UpdateControlsVisible;
            UpdateDeviceButton.Visible = UpdateControlsVisible;
            UpdateFromLocalButton.Visible = UpdateControlsVisible;
            // This overrides the lines above for the search and local buttons. With visible true
            // and professionalMode false, both end up hidden; only UpdateDeviceButton and the
            // version panels follow visible alone.
            _updateProfessionalMode(); 
        }

        private bool isUpdateAvailable()
        {
            // compares the numbers logically instead of lexographically
            // to avoid 3.9.3 -> 3.10.0
            return Utils.VersionFromString(AvailableVersion.Text) > Utils.VersionFromString(DeviceVersion.Text);
        }

        // called by device updater to enable and disable the update button
        public void SetUpdateControlsEnabled(bool enabled)
        {
            SearchForUpdatesButton.Enabled = enabled;
            // The update button needs both the caller's permission and a newer available version.
            // For example, available 3.10.0 against device 3.9.3 enables it, while equal versions
            // disable it.
            UpdateDeviceButton.Enabled = enabled && isUpdateAvailable();
            UpdateFromLocalButton.Enabled = enabled;
        }

        // called by device updater to hide the config tab from the root tab control
        public void SetConfigControlsVisible(bool visible)
        {
            // Visibility of the search and local buttons is refreshed on every call, whichever way
            // the tab goes.
            _updateProfessionalMode(); 
            if (visible)
            {
                MainTabs.TabPages.Add(SettingsPage);
            }
            else
            {
                // After removing the settings tab, the update tab is selected explicitly so the
                // tab control is left on a page that still exists.
                MainTabs.TabPages.Remove(SettingsPage);
                MainTabs.SelectedTab = UpdatePage;
            }
        }

        // called by device updater to enable and disable the configurations page
        public void SetConfigControlsEnabled(bool enabled)
        {
            // Remembered so that later configChanged changes can reapply it.
            configControlsEnabled = enabled;
            DeviceName.Enabled = configControlsEnabled;
            VoicePromptLanguage.Enabled = configControlsEnabled;
            MicrophoneMutedNotificationInterval.Enabled = configControlsEnabled;
            AutoPowerOffInterval.Enabled = configControlsEnabled;
            LowBatteryNotificationInterval.Enabled = configControlsEnabled;
            BTVolumePromptsActive.Enabled = configControlsEnabled;
            DeviceType.Enabled = configControlsEnabled;
            SpeechActivationEnabled.Enabled = configControlsEnabled;

            // Must be connected to a device to enable this button
            UploadSettingsButton.Enabled = configControlsEnabled && (configChanged || isUpdateAvailable());
            // Upload is allowed when settings are dirty or an update is pending, while Revert
            // needs dirty settings. For example, enabled with no edits and a newer version gives
            // Upload on and Revert off.
            RevertChangesButton.Enabled = configControlsEnabled && configChanged;

        }

        // Called by device updater to change the value of the device version textbox
        public void SetDeviceVersion(string version)
        {
            if (version == null)
            {
                // A null version shows a row of dashes instead of an empty label.
                version = "-------";
            }
            DeviceVersion.Text = version;
        }

        // Called by device updater to notify UI that a new version is available.
        public void SetAvailableVersion(string version)
        {
            if (version == null)
            {
                // Same placeholder as the device version when none is known.
                version = "-------";
            }
            AvailableVersion.Text = version;
        }

        // Called by the device updater to change what the UI shows.
        public void UpdateUIFromConfig(ConfigUIState state)
        {
            // Assigning the controls below fires the change handlers from BindFunctions, which set
            // configChanged to true. Restoring the saved value afterwards keeps a load from
            // marking the settings as edited. A SelectedIndex outside the item range throws, while
            // -1 clears the selection.
            bool lastConfigState = configChanged;       // save state to flip-flop back
            DeviceName.Text = state.Name;
            VoicePromptLanguage.SelectedIndex = state.VoicePromptLanguageSelectedIndex;
            MicrophoneMutedNotificationInterval.SelectedIndex = state.MutedNotificationIntervalSelectedIndex;
            LowBatteryNotificationInterval.SelectedIndex = state.LowBatteryNotificationIntervalSelectedIndex;
            AutoPowerOffInterval.SelectedIndex = state.AutoPowerOffIntervalSelectedIndex;
            BTVolumePromptsActive.Checked = state.BTVolumePromptsActive;
            DeviceType.SelectedIndex = state.DeviceTypeSelectedIndex;
            SpeechActivationEnabled.Checked = state.SpeechActivationEnabled;
            configChanged = lastConfigState;
        }

        // User events
        private void searchUpdatesButton_Click(object sender, EventArgs e)
        {
            SearchUpdatesButtonPressed(Id);
        }

        private void updateFromLocalButton_Click(object sender, EventArgs e)
        {
            // Any answer other than Yes, including closing the box, cancels before the file dialog
            // opens.
            if (FlexibleMessageBox.Show(Common.Properties.messages.DoLocalUpdate, Common.Properties.messages.LocalUpdate,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true) != DialogResult.Yes)
            {
                return;
            }
            // The dialog is set up on every click. CheckFileExists and CheckPathExists make it
            // reject names that do not exist.
            OpenFileDialog.Filter = "update files (*.zip)|*.zip";
            OpenFileDialog.DefaultExt = "zip";
            OpenFileDialog.Title = "Browse update files";
            OpenFileDialog.CheckFileExists = true;
            OpenFileDialog.CheckPathExists = true;
            if (OpenFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Only an OK result passes the chosen path on; cancelling raises nothing.
                UpdateFromLocalButtonPressed(Id, OpenFileDialog.FileName);
            }
        }

        public void updateDeviceButton_Click(object sender, EventArgs e)
        {
            // Navigate to the configuration page to confirm settings before update, because
            // what settings the device will use when the update is done is unknown and it must
            // be possible to change them, eg. for new options
            MainTabs.SelectedTab = SettingsPage;
        }

        private ConfigUIState getUIState()
        {

            // A combo box with nothing selected reports index -1 in the snapshot.
            return new ConfigUIState
            {
                Name = DeviceName.Text,
                VoicePromptLanguageSelectedIndex = VoicePromptLanguage.SelectedIndex,
                MutedNotificationIntervalSelectedIndex = MicrophoneMutedNotificationInterval.SelectedIndex,
                AutoPowerOffIntervalSelectedIndex = AutoPowerOffInterval.SelectedIndex,
                LowBatteryNotificationIntervalSelectedIndex = LowBatteryNotificationInterval.SelectedIndex,
                BTVolumePromptsActive = BTVolumePromptsActive.Checked,
                DeviceTypeSelectedIndex = DeviceType.SelectedIndex,
                SpeechActivationEnabled = SpeechActivationEnabled.Checked
            };
        }

        private void uploadConfigButton_Click(object sender, EventArgs e)
        {
            // The confirmation is asked only when a newer version is known; with no update the
            // upload goes straight through.
            if (isUpdateAvailable() && FlexibleMessageBox.Show(Common.Properties.messages.NewUpdateSingle, Common.Properties.messages.SearchForUpdate,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true) != DialogResult.Yes)
            {
                return;
            }

            UploadConfigButtonPressed(Id, getUIState());
        }

        private void resetButton_Click(object sender, EventArgs e)
        {
            // Clearing the flag first makes the setter disable Revert before listeners are told.
            // If they reload values through UpdateUIFromConfig, the flag stays false because that
            // method restores it.
            configChanged = false;
            ResetButtonPressed(Id);
        }

        /// <summary>
        /// Reapplies all localized text, then re-renders the current status message in the new
        /// language.
        /// </summary>
        public void UpdateLanguage()
        {
            SetStrings();
            updateStatusBar();
        }

        private bool _configChanged;
        /// <summary>
        /// Every assignment, even of the same value, reruns SetConfigControlsEnabled with the
        /// remembered enabled state, so the Upload and Revert buttons always track the flag.
        /// </summary>
        private bool configChanged
        {
            get { return _configChanged; }
            set
            {
                _configChanged = value;
                SetConfigControlsEnabled(configControlsEnabled);
            }
        }

        private bool professionalMode;
        /// <summary>
        /// The search and local-file buttons show only when both UpdateControlsVisible and
        /// professionalMode are true.
        /// </summary>
        private void _updateProfessionalMode()
        {
            SearchForUpdatesButton.Visible = UpdateControlsVisible && professionalMode;
            UpdateFromLocalButton.Visible = UpdateControlsVisible && professionalMode;
        }

        public void UpdateProfessionalMode(bool professionalMode)
        {
            // The field is stored so that SetUpdateControlsVisible and SetConfigControlsVisible
            // reuse it when they refresh the buttons.
            this.professionalMode = professionalMode;
            _updateProfessionalMode();
        }
    }
}
