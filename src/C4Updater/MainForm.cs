/*
 * Polls the serial-port list once a second and, when it changes, passes the new list to
 * DeviceUpdater.OnUsbEvent. The updater answers with AddDevice and RemoveDevice, which build and
 * drop pages keyed by port, and with per-port UI events, which toPage routes to the matching page.
 * The updater is created in OnLoad, and the first scan runs there before the timer starts. On
 * closing, the timer stops before the updater is disposed. In development mode each page sits in
 * its own tab; otherwise all pages are stacked in one panel with the newest on top, and a
 * placeholder page shows while none exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using Common.Properties;
using C4updater;

namespace C4Updater
{
    /// <summary>
    /// The main window: hands the attached ports to DeviceUpdater, shows one DeviceConfigPage a
    /// device and passes the events between them.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Passed to the updater and to every page through UpdateProfessionalMode.
        /// </summary>
        private readonly bool professionalMode;
        private readonly bool developmentMode;
        private DeviceUpdater updater;
        /// <summary>
        /// Keyed by port name; toPage finds pages here, so an event for a port that has no page is
        /// dropped.
        /// </summary>
        private readonly Dictionary<string, DeviceConfigPage> pages = new Dictionary<string, DeviceConfigPage>();
        /// <summary>
        /// Shown only while pages is empty, with its controls hidden and its picture set to
        /// disconnected.
        /// </summary>
        private readonly DeviceConfigPage noDevicePage = new DeviceConfigPage();
        private readonly Control pageHost;
        private readonly Label versionLine = new Label { Dock = DockStyle.Bottom };
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread, at 1000 ms intervals.
        /// </summary>
        private readonly Timer portTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// The sorted list last passed to the updater; each tick compares a fresh list against it.
        /// </summary>
        private List<string> ports = new List<string>();

        public MainForm(bool professionalMode, bool developmentMode)
        {
            this.professionalMode = professionalMode;
            this.developmentMode = developmentMode;
            Text = messages.WindowTitle;
            ClientSize = new System.Drawing.Size(720, 480);
            // In development mode each device's page has a tab named after its port.
            pageHost = developmentMode ? new TabControl() : new Panel();
            pageHost.Dock = DockStyle.Fill;
            // Stays hidden until the first page is added; showPages switches it and noDevicePage.
            pageHost.Visible = false;
            noDevicePage.SetControlsVisible(false);
            noDevicePage.SetPictureDisconnected();
            Controls.Add(pageHost);
            Controls.Add(noDevicePage);
            // Docking runs in reverse z-order, so this label, added last, takes the bottom strip
            // before the Fill host takes the rest.
            Controls.Add(versionLine);
            // Rescans only on a change: plugging a device in on "COM5" adds an entry, so
            // SequenceEqual is false and checkPorts runs.
            portTimer.Tick += (sender, e) =>
            {
                if (!getPorts().SequenceEqual(ports))
                {
                    checkPorts();
                }
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Made here, on the UI thread: DeviceConnection captures its synchronization context.
            updater = new DeviceUpdater { professionalMode = professionalMode, developmentMode = developmentMode };
            // Lets the updater ask for a fresh scan of the ports.
            updater.UpdateUSB += checkPorts;
            updater.AddDevice += addPage;
            updater.RemoveDevice += removePage;
            // Each of these per-port events goes through toPage, so it reaches only a page that
            // exists for that port.
            updater.SetProgressBarContinuous += port => toPage(port, page => page.SetProgressBarContinuous());
            updater.SetProgressBarSpinning += port => toPage(port, page => page.SetProgressBarSpinning());
            updater.SetProgressBarValue += (port, value) => toPage(port, page => page.SetProgressBarValue(value));
            updater.SetProgressBarMaxValue += (port, value) => toPage(port, page => page.SetProgressBarMaxValue(value));
            updater.SetStatusBarMessage += (port, message, args) => toPage(port, page => page.SetStatusBarMessage(message, args));
            updater.SetPictureDisconnected += port => toPage(port, page => page.SetPictureDisconnected());
            updater.SetPictureConnected += port => toPage(port, page => page.SetPictureConnected());
            updater.SetUpdateControlsVisible += (port, visible) => toPage(port, page => page.SetUpdateControlsVisible(visible));
            updater.SetUpdateControlsEnabled += (port, enabled) => toPage(port, page => page.SetUpdateControlsEnabled(enabled));
            updater.SetConfigControlsVisible += (port, visible) => toPage(port, page => page.SetConfigControlsVisible(visible));
            updater.SetConfigControlsEnabled += (port, enabled) => toPage(port, page => page.SetConfigControlsEnabled(enabled));
            updater.SetDeviceVersion += (port, version) => toPage(port, page => page.SetDeviceVersion(version));
            updater.SetAvailableVersion += (port, version) => toPage(port, page => page.SetAvailableVersion(version));
            updater.UpdateConfigUI += (port, state) => toPage(port, page => page.UpdateUIFromConfig(state));
            updater.MessageBoxMultipleDevices += () =>
                FlexibleMessageBox.Show(messages.MultipleDevices, messages.WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning, this, true);
            updater.MessageBoxWrongDeviceVariant += text =>
                FlexibleMessageBox.Show(text, messages.WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, this, true);
            // Raised from a worker thread.
            updater.MessageBoxNewerSoftwareAvailable += link => BeginInvoke(new Action(() =>
            {
                if (FlexibleMessageBox.Show(messages.NewerSoftwareAvailable + "\n" + link, messages.WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information, this, true) == DialogResult.Yes)
                {
                    // UseShellExecute lets a URL open with its associated program; Process.Start
                    // cannot run it directly.
                    Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                }
            }));
            updater.MessageBoxDeviceFoundNewUpdate += (port, caption, text) =>
            {
                // Trim drops the leading newline when text is empty, so the box then shows only
                // the question. Yes runs the page's own update-button handler, the same path as a
                // click.
                if (FlexibleMessageBox.Show((text + "\n" + messages.InstallUpdateQuestion).Trim(), caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, this, true) == DialogResult.Yes)
                {
                    toPage(port, page => page.updateDeviceButton_Click(this, EventArgs.Empty));
                }
            };
            // The first scan runs before the timer starts, so devices attached at launch appear
            // without waiting for a tick.
            checkPorts();
            portTimer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopped first so that no later tick starts a scan against the disposed updater.
            portTimer.Stop();
            // Null when the form closes before OnLoad has run.
            updater?.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The serial ports, less Linux's built-in /dev/ttyS* ports: the device is a USB device.
        /// </summary>
        private static List<string> getPorts()
        {
            // Sorting puts the list in a fixed order, so the timer's SequenceEqual compares
            // contents and not the order GetPortNames returns.
            return SerialPort.GetPortNames().Where(port => !port.StartsWith("/dev/ttyS")).OrderBy(port => port).ToList();
        }

        private async void checkPorts()
        {
            // Set before the first await, so a tick during the scan sees the new list and does not
            // start another scan.
            ports = getPorts();
            await updater.OnUsbEvent(ports);
            string deviceVersion = updater.GetDeviceVersion();
            // GetUpdateVersion waits on a task.
            string updateVersion = await Task.Run(() => updater.GetUpdateVersion());
            // A null version joins as empty text.
            versionLine.Text = deviceVersion + "    " + updateVersion;
        }

        private void toPage(string port, Action<DeviceConfigPage> action)
        {
            if (pages.TryGetValue(port, out DeviceConfigPage page))
            {
                action(page);
            }
        }

        private void addPage(string port)
        {
            // Id carries the port, so the page's button events hand the port back to the updater.
            var page = new DeviceConfigPage { Id = port };
            page.UpdateProfessionalMode(professionalMode);
            page.SearchUpdatesButtonPressed += id => updater.SearchForNewUpdate(id);
            page.UpdateFromLocalButtonPressed += (id, fileName) => updater.UpdateFromLocal(id, fileName);
            page.UpdateDeviceButtonPressed += id => updater.UpdateDevice(id);
            page.ResetButtonPressed += id => updater.ResetConfig(id);
            page.UploadConfigButtonPressed += (id, state) => updater.UploadConfig(id, state);
            // The indexer replaces an entry already held for the same port instead of throwing.
            pages[port] = page;
            if (developmentMode)
            {
                var tab = new TabPage(port);
                tab.Controls.Add(page);
                ((TabControl)pageHost).TabPages.Add(tab);
            }
            else
            {
                pageHost.Controls.Add(page);
                // The pages overlap in the panel, so the newest one is brought on top.
                page.BringToFront();
            }
            showPages();
        }

        private void removePage(string port)
        {
            if (pages.TryGetValue(port, out DeviceConfigPage page))
            {
                pages.Remove(port);
                (developmentMode ? page.Parent : page).Dispose();
                showPages();
            }
        }

        private void showPages()
        {
            pageHost.Visible = pages.Count > 0;
            noDevicePage.Visible = pages.Count == 0;
        }
    }
}
