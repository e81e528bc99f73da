using System;
using System.Windows.Forms;

namespace C4Updater
{
    partial class DeviceConfigPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void BindFunctions()
        {
            this.SearchForUpdatesButton.Click += new System.EventHandler(this.searchUpdatesButton_Click);
            this.UpdateFromLocalButton.Click += new System.EventHandler(this.updateFromLocalButton_Click);
            this.UpdateDeviceButton.Click += new System.EventHandler(this.updateDeviceButton_Click);

            this.RevertChangesButton.Click += new System.EventHandler(this.resetButton_Click);
            this.UploadSettingsButton.Click += new System.EventHandler(this.uploadConfigButton_Click);

            EventHandler configChangedFn = (s, e) => configChanged = true;
            this.DeviceName.TextChanged += configChangedFn;
            this.VoicePromptLanguage.SelectedIndexChanged += configChangedFn;
            this.AutoPowerOffInterval.SelectedIndexChanged += configChangedFn;
            this.MicrophoneMutedNotificationInterval.SelectedIndexChanged += configChangedFn;
            this.LowBatteryNotificationInterval.SelectedIndexChanged += configChangedFn;
            this.BTVolumePromptsActive.CheckedChanged += configChangedFn;
            this.DeviceType.SelectedIndexChanged += configChangedFn;
            this.SpeechActivationEnabled.CheckedChanged += configChangedFn;
        }

        private void EnableAutoSize()
        {
            SuspendLayout();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            this.UpdatePageTable.AutoSize = true;
            this.AvailableVersionPanel.AutoSize = true;
            this.AvailableVersionLabel.AutoSize = true;
            this.AvailableVersion.AutoSize = true;
            this.DeviceVersionPanel.AutoSize = true;
            this.DeviceVersionLabel.AutoSize = true;
            this.DeviceVersion.AutoSize = true;
            this.SearchForUpdatesButton.AutoSize = true;
            this.UpdateFromLocalButton.AutoSize = true;
            this.UpdateDeviceButton.AutoSize = true;

            this.SettingsTable.AutoSize = true;
            this.DeviceNameLabel.AutoSize = true;
            this.DeviceName.AutoSize = true;
            this.VoicePromptLanguageLabel.AutoSize = true;
            this.VoicePromptLanguage.AutoSize = true;
            this.AutoPowerOffIntervalLabel.AutoSize = true;
            this.AutoPowerOffInterval.AutoSize = true;
            this.MicrophoneMutedNotificationIntervalLabel.AutoSize = true;
            this.MicrophoneMutedNotificationInterval.AutoSize = true;
            this.LowBatteryNotificationIntervalLabel.AutoSize = true;
            this.LowBatteryNotificationInterval.AutoSize = true;
            this.BTVolumePromptsActiveLabel.AutoSize = true;
            this.BTVolumePromptsActive.AutoSize = true;
            this.DeviceTypeLabel.AutoSize = true;
            this.DeviceType.AutoSize = true;
            this.SpeechActivationEnabledLabel.AutoSize = true;
            this.SpeechActivationEnabled.AutoSize = true;

            this.SettingsButtonsTable.AutoSize = true;
            this.RevertChangesButton.AutoSize = true;
            this.UploadSettingsButton.AutoSize = true;
            this.StatusBar.AutoSize = true;
            this.StatusBarLabel.AutoSize = true;
            this.StatusBarProgress.AutoSize = true;
            this.Picture.AutoSize = true;
            ResumeLayout();
        }

        private int DropDownWidth(ComboBox box)
        {
            int maxWidth = 0;
            int itemWidth = 0;
            foreach (var item in box.Items)
            {
                itemWidth = TextRenderer.MeasureText((String)item, box.Font).Width;
                if (itemWidth > maxWidth)
                {
                    maxWidth = itemWidth;
                }
            }
            return maxWidth + SystemInformation.VerticalScrollBarWidth;
        }

        private void SetStrings()
        {
            SuspendLayout();
            UpdatePage.Text = Common.Properties.DeviceConfigPageLocalization.UpdatePageTitle;
            AvailableVersionLabel.Text = Common.Properties.DeviceConfigPageLocalization.AvailableVersionLabel;
            DeviceVersionLabel.Text = Common.Properties.DeviceConfigPageLocalization.DeviceVersionLabel;
            SearchForUpdatesButton.Text = Common.Properties.DeviceConfigPageLocalization.SearchForUpdatesButtonLabel;
            UpdateFromLocalButton.Text = Common.Properties.DeviceConfigPageLocalization.UpdateFromLocalButtonLabel;
            UpdateDeviceButton.Text = Common.Properties.DeviceConfigPageLocalization.UpdateDeviceButtonLabel;
            SettingsPage.Text = Common.Properties.DeviceConfigPageLocalization.ConfigurationPageTitle;
            DeviceNameLabel.Text = Common.Properties.DeviceConfigPageLocalization.DeviceNameLabel;

            VoicePromptLanguageLabel.Text = Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageLabel;
            VoicePromptLanguage.Items[0] = Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageItem0;
            VoicePromptLanguage.Items[1] = Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageItem1;
            VoicePromptLanguage.Items[2] = Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageItem2;
            VoicePromptLanguage.MinimumSize = new System.Drawing.Size(DropDownWidth(VoicePromptLanguage), 0);

            AutoPowerOffIntervalLabel.Text = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalLabel;
            SettingsToolTip.SetToolTip(this.AutoPowerOffIntervalLabel, Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalTooltip);
            AutoPowerOffInterval.Items[0] = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem0;
            AutoPowerOffInterval.Items[1] = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem1;
            AutoPowerOffInterval.Items[2] = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem2;
            AutoPowerOffInterval.Items[3] = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem3;
            AutoPowerOffInterval.Items[4] = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem4;
            AutoPowerOffInterval.Items[5] = Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem5;
            AutoPowerOffInterval.MinimumSize = new System.Drawing.Size(DropDownWidth(AutoPowerOffInterval), 0);

            MicrophoneMutedNotificationIntervalLabel.Text = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalLabel;
            SettingsToolTip.SetToolTip(this.MicrophoneMutedNotificationIntervalLabel, Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalTooltip);
            MicrophoneMutedNotificationInterval.Items[0] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem0;
            MicrophoneMutedNotificationInterval.Items[1] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem1;
            MicrophoneMutedNotificationInterval.Items[2] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem2;
            MicrophoneMutedNotificationInterval.Items[3] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem3;
            MicrophoneMutedNotificationInterval.Items[4] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem4;
            MicrophoneMutedNotificationInterval.Items[5] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem5;
            MicrophoneMutedNotificationInterval.Items[6] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem6;
            MicrophoneMutedNotificationInterval.Items[7] = Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem7;
            MicrophoneMutedNotificationInterval.MinimumSize = new System.Drawing.Size(DropDownWidth(MicrophoneMutedNotificationInterval), 0);

            LowBatteryNotificationIntervalLabel.Text = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalLabel;
            SettingsToolTip.SetToolTip(this.LowBatteryNotificationIntervalLabel, Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalTooltip);
            LowBatteryNotificationInterval.Items[0] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem0;
            LowBatteryNotificationInterval.Items[1] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem1;
            LowBatteryNotificationInterval.Items[2] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem2;
            LowBatteryNotificationInterval.Items[3] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem3;
            LowBatteryNotificationInterval.Items[4] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem4;
            LowBatteryNotificationInterval.Items[5] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem5;
            LowBatteryNotificationInterval.Items[6] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem6;
            LowBatteryNotificationInterval.Items[7] = Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem7;
            LowBatteryNotificationInterval.MinimumSize = new System.Drawing.Size(DropDownWidth(LowBatteryNotificationInterval), 0);

            BTVolumePromptsActiveLabel.Text = Common.Properties.DeviceConfigPageLocalization.BTVolumePromptsActiveLabel;
            SettingsToolTip.SetToolTip(BTVolumePromptsActiveLabel, Common.Properties.DeviceConfigPageLocalization.BTVolumePromptsActiveTooltip);

            DeviceTypeLabel.Text = Common.Properties.DeviceConfigPageLocalization.DeviceTypeLabel;
            DeviceType.Items[0] = Common.Properties.DeviceConfigPageLocalization.DeviceTypeItem0;
            DeviceType.Items[1] = Common.Properties.DeviceConfigPageLocalization.DeviceTypeItem1;
            DeviceType.Items[2] = Common.Properties.DeviceConfigPageLocalization.DeviceTypeItem2;
            DeviceType.MinimumSize = new System.Drawing.Size(DropDownWidth(DeviceType), 0);

            SpeechActivationEnabledLabel.Text = Common.Properties.DeviceConfigPageLocalization.SpeechActivationEnabledLabel;
            SettingsToolTip.SetToolTip(SpeechActivationEnabledLabel, Common.Properties.DeviceConfigPageLocalization.SpeechActivationEnabledTooltip);

            RevertChangesButton.Text = Common.Properties.DeviceConfigPageLocalization.RevertChangesButtonLabel;
            UploadSettingsButton.Text = Common.Properties.DeviceConfigPageLocalization.UploadSettingsButtonLabel;
            ResumeLayout();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            this.Dock = DockStyle.Fill;
            this.components = new System.ComponentModel.Container();
            this.SettingsToolTip = new System.Windows.Forms.ToolTip();
            this.SettingsToolTip.AutoPopDelay = 30000;
            this.components.Add(this.SettingsToolTip);

            this.OpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.components.Add(this.OpenFileDialog);

            this.MainTabs = new System.Windows.Forms.TabControl();
            this.MainTabs.Appearance = TabAppearance.Normal;
            this.MainTabs.Dock = DockStyle.Fill;

            // Update Page
            this.UpdatePage = new System.Windows.Forms.TabPage();
            this.UpdatePageTable = new System.Windows.Forms.TableLayoutPanel();
            this.UpdatePageTable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.UpdatePageTable.RowCount = 6;
            this.UpdatePageTable.ColumnCount = 1;

            this.AvailableVersionPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.AvailableVersionPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.AvailableVersionPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.AvailableVersionPanel.Padding = new Padding(3);
            this.AvailableVersionLabel = new System.Windows.Forms.Label();
            this.AvailableVersionPanel.Controls.Add(this.AvailableVersionLabel);
            this.AvailableVersion = new System.Windows.Forms.Label();
            this.AvailableVersionPanel.Controls.Add(this.AvailableVersion);
            this.UpdatePageTable.Controls.Add(this.AvailableVersionPanel, 0, 0);
            this.UpdatePageTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.DeviceVersionPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.DeviceVersionPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DeviceVersionPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.DeviceVersionPanel.Padding = new Padding(3);
            this.DeviceVersionLabel = new System.Windows.Forms.Label();
            this.DeviceVersionPanel.Controls.Add(this.DeviceVersionLabel);
            this.DeviceVersion = new System.Windows.Forms.Label();
            this.DeviceVersionPanel.Controls.Add(this.DeviceVersion);
            this.UpdatePageTable.Controls.Add(this.DeviceVersionPanel, 0, 1);
            this.UpdatePageTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.SearchForUpdatesButton = new System.Windows.Forms.Button();
            this.UpdatePageTable.Controls.Add(this.SearchForUpdatesButton, 0, 2);
            this.UpdatePageTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.UpdatePageTable.Controls.Add(new Control(), 0, 3);
            this.UpdatePageTable.RowStyles.Add(new RowStyle(SizeType.Percent) { Height = 100 });

            this.UpdateFromLocalButton = new System.Windows.Forms.Button();
            this.UpdateFromLocalButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.UpdatePageTable.Controls.Add(this.UpdateFromLocalButton, 0, 4);
            this.UpdatePageTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.UpdateDeviceButton = new System.Windows.Forms.Button();
            this.UpdateDeviceButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.UpdatePageTable.Controls.Add(this.UpdateDeviceButton, 0, 5);
            this.UpdatePageTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.UpdatePage.Controls.Add(this.UpdatePageTable);
            this.MainTabs.Controls.Add(this.UpdatePage);

            // Settings Page
            this.SettingsPage = new System.Windows.Forms.TabPage();
            this.SettingsTable = new System.Windows.Forms.TableLayoutPanel();
            this.SettingsTable.Dock = DockStyle.Fill;
            this.SettingsTable.ColumnCount = 2;
            this.SettingsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent) { Width = 100 });
            this.SettingsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));

            this.DeviceNameLabel = new System.Windows.Forms.Label();
            this.DeviceNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.DeviceNameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.DeviceNameLabel.Visible = false;
            this.SettingsTable.Controls.Add(this.DeviceNameLabel);

            this.DeviceName = new System.Windows.Forms.TextBox();
            this.DeviceName.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.DeviceName.Visible = false;
            this.SettingsTable.Controls.Add(this.DeviceName);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.VoicePromptLanguageLabel = new System.Windows.Forms.Label();
            this.VoicePromptLanguageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.VoicePromptLanguageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.VoicePromptLanguageLabel);

            this.VoicePromptLanguage = new System.Windows.Forms.ComboBox();
            this.VoicePromptLanguage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.VoicePromptLanguage.DropDownStyle = ComboBoxStyle.DropDownList;
            this.VoicePromptLanguage.Items.AddRange(new object[] {
               Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageItem0,
               Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageItem1,
               Common.Properties.DeviceConfigPageLocalization.VoicePromptLanguageItem2});
            this.SettingsTable.Controls.Add(this.VoicePromptLanguage);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.AutoPowerOffIntervalLabel = new System.Windows.Forms.Label();
            this.AutoPowerOffIntervalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.AutoPowerOffIntervalLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.AutoPowerOffIntervalLabel);

            this.AutoPowerOffInterval = new System.Windows.Forms.ComboBox();
            this.AutoPowerOffInterval.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.AutoPowerOffInterval.DropDownStyle = ComboBoxStyle.DropDownList;
            this.AutoPowerOffInterval.Items.AddRange(new object[] {
                Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem0,
                Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem1,
                Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem2,
                Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem3,
                Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem4,
                Common.Properties.DeviceConfigPageLocalization.AutoPowerOffIntervalItem5});
            this.SettingsTable.Controls.Add(this.AutoPowerOffInterval);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.MicrophoneMutedNotificationIntervalLabel = new System.Windows.Forms.Label();
            this.MicrophoneMutedNotificationIntervalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.MicrophoneMutedNotificationIntervalLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(MicrophoneMutedNotificationIntervalLabel);

            this.MicrophoneMutedNotificationInterval = new System.Windows.Forms.ComboBox();
            this.MicrophoneMutedNotificationInterval.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.MicrophoneMutedNotificationInterval.DropDownStyle = ComboBoxStyle.DropDownList;
            this.MicrophoneMutedNotificationInterval.Items.AddRange(new object[] {
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem0,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem1,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem2,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem3,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem4,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem5,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem6,
                Common.Properties.DeviceConfigPageLocalization.MicrophoneMutedNotificationIntervalItem7});
            this.SettingsTable.Controls.Add(this.MicrophoneMutedNotificationInterval);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.LowBatteryNotificationIntervalLabel = new System.Windows.Forms.Label();
            this.LowBatteryNotificationIntervalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.LowBatteryNotificationIntervalLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.LowBatteryNotificationIntervalLabel);

            this.LowBatteryNotificationInterval = new System.Windows.Forms.ComboBox();
            this.LowBatteryNotificationInterval.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.LowBatteryNotificationInterval.DropDownStyle = ComboBoxStyle.DropDownList;
            this.LowBatteryNotificationInterval.Items.AddRange(new object[] {
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem0,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem1,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem2,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem3,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem4,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem5,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem6,
                Common.Properties.DeviceConfigPageLocalization.LowBatteryNotificationIntervalItem7});
            this.SettingsTable.Controls.Add(this.LowBatteryNotificationInterval);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.BTVolumePromptsActiveLabel = new System.Windows.Forms.Label();
            this.BTVolumePromptsActiveLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.BTVolumePromptsActiveLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.BTVolumePromptsActiveLabel);

            this.BTVolumePromptsActive = new System.Windows.Forms.CheckBox();
            this.BTVolumePromptsActive.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.BTVolumePromptsActive);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.DeviceTypeLabel = new System.Windows.Forms.Label();
            this.DeviceTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.DeviceTypeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.DeviceTypeLabel.Visible = false;
            this.SettingsTable.Controls.Add(this.DeviceTypeLabel);

            this.DeviceType = new System.Windows.Forms.ComboBox();
            this.DeviceType.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.DeviceType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.DeviceType.Visible = false;
            this.DeviceType.Items.AddRange(new object[] {
                Common.Properties.DeviceConfigPageLocalization.DeviceTypeItem0,
                Common.Properties.DeviceConfigPageLocalization.DeviceTypeItem1,
                Common.Properties.DeviceConfigPageLocalization.DeviceTypeItem2});
            this.SettingsTable.Controls.Add(this.DeviceType);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.SpeechActivationEnabledLabel = new System.Windows.Forms.Label();
            this.SpeechActivationEnabledLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.SpeechActivationEnabledLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.SpeechActivationEnabledLabel);

            this.SpeechActivationEnabled = new System.Windows.Forms.CheckBox();
            this.SpeechActivationEnabled.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.SettingsTable.Controls.Add(this.SpeechActivationEnabled);
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.SettingsTable.Controls.Add(new Control());
            this.SettingsTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent) { Height = 100 });

            this.SettingsPage.Controls.Add(this.SettingsTable);

            this.SettingsButtonsTable = new System.Windows.Forms.TableLayoutPanel();
            this.SettingsButtonsTable.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.SettingsButtonsTable.RowCount = 1;
            this.SettingsButtonsTable.ColumnCount = 3;

            this.RevertChangesButton = new System.Windows.Forms.Button();
            this.SettingsButtonsTable.Controls.Add(this.RevertChangesButton, 0, 0);
            this.SettingsButtonsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));

            this.SettingsButtonsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));

            this.UploadSettingsButton = new System.Windows.Forms.Button();
            this.SettingsButtonsTable.Controls.Add(this.UploadSettingsButton, 2, 0);
            this.SettingsButtonsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));

            this.SettingsPage.Controls.Add(this.SettingsButtonsTable);
            this.MainTabs.Controls.Add(this.SettingsPage);

            this.Controls.Add(this.MainTabs);

            // Status bar
            this.StatusBar = new System.Windows.Forms.FlowLayoutPanel();
            this.StatusBar.Dock = DockStyle.Bottom;
            this.StatusBar.FlowDirection = FlowDirection.TopDown;
            this.StatusBar.WrapContents = false;

            this.StatusBarLabel = new System.Windows.Forms.Label();
            this.StatusBar.Controls.Add(this.StatusBarLabel);

            this.StatusBarProgress = new System.Windows.Forms.ProgressBar();
            // I want to always fill the status bar, Margin is respected
            // I am here because FlowLayout does not handle this case
            this.StatusBar.Resize += (sender, e) =>
            {
                StatusBarProgress.Width = StatusBar.Width - StatusBar.Margin.Left - StatusBar.Margin.Right;
            };
            this.StatusBar.Controls.Add(this.StatusBarProgress);

            this.Controls.Add(this.StatusBar);

            this.Picture = new System.Windows.Forms.PictureBox();
            this.Picture.Dock = System.Windows.Forms.DockStyle.Left;
            this.Picture.SizeMode = PictureBoxSizeMode.Zoom;
            this.Picture.BackColor = System.Drawing.Color.White;
            this.Controls.Add(Picture);

            ResumeLayout();
        }
        #endregion

        private System.Windows.Forms.TabControl MainTabs;

        private System.Windows.Forms.TabPage UpdatePage;
        private System.Windows.Forms.TableLayoutPanel UpdatePageTable;
        private System.Windows.Forms.FlowLayoutPanel AvailableVersionPanel;
        private System.Windows.Forms.Label AvailableVersionLabel;
        private System.Windows.Forms.Label AvailableVersion;
        private System.Windows.Forms.FlowLayoutPanel DeviceVersionPanel;
        private System.Windows.Forms.Label DeviceVersionLabel;
        private System.Windows.Forms.Label DeviceVersion;
        private System.Windows.Forms.Button SearchForUpdatesButton;
        private System.Windows.Forms.Button UpdateFromLocalButton;
        private System.Windows.Forms.Button UpdateDeviceButton;

        private System.Windows.Forms.TabPage SettingsPage;
        private System.Windows.Forms.TableLayoutPanel SettingsTable;
        private System.Windows.Forms.Label DeviceNameLabel;
        private System.Windows.Forms.TextBox DeviceName;
        private System.Windows.Forms.Label VoicePromptLanguageLabel;
        private System.Windows.Forms.ComboBox VoicePromptLanguage;
        private System.Windows.Forms.Label AutoPowerOffIntervalLabel;
        private System.Windows.Forms.ComboBox AutoPowerOffInterval;
        private System.Windows.Forms.Label MicrophoneMutedNotificationIntervalLabel;
        private System.Windows.Forms.ComboBox MicrophoneMutedNotificationInterval;
        private System.Windows.Forms.Label LowBatteryNotificationIntervalLabel;
        private System.Windows.Forms.ComboBox LowBatteryNotificationInterval;
        private System.Windows.Forms.Label BTVolumePromptsActiveLabel;
        private System.Windows.Forms.CheckBox BTVolumePromptsActive;
        private System.Windows.Forms.Label DeviceTypeLabel;
        private System.Windows.Forms.ComboBox DeviceType;
        private System.Windows.Forms.Label SpeechActivationEnabledLabel;
        private System.Windows.Forms.CheckBox SpeechActivationEnabled;
        private System.Windows.Forms.TableLayoutPanel SettingsButtonsTable;
        private System.Windows.Forms.Button RevertChangesButton;
        private System.Windows.Forms.Button UploadSettingsButton;

        private System.Windows.Forms.FlowLayoutPanel StatusBar;
        private System.Windows.Forms.Label StatusBarLabel;
        private System.Windows.Forms.ProgressBar StatusBarProgress;

        private System.Windows.Forms.PictureBox Picture;

        private System.Windows.Forms.ToolTip SettingsToolTip;
        private System.Windows.Forms.OpenFileDialog OpenFileDialog;
    }
}
