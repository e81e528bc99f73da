/*
 * Runs the real MainForm with its own message loop on a separate STA thread and makes the sample
 * device appear by creating its /dev node as a file. It reads the window's private controls by
 * reflection, always on the UI thread through Invoke. It waits for the device page to show the
 * sample's values, checks that Revert changes restores them, then deletes the node and checks that
 * the window drops the page and shows the no-device page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using C4Updater;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// The program's main window under an X display, with the sample device plugged in on a
    /// /dev node as stubs/plug-device.sh does.
    /// </summary>
    public class MainWindowTests
    {
        const string portName = "ttyACM9";
        const string port = "/dev/" + portName;

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw, so renaming one of these window fields breaks this test.
        /// </summary>
        static T field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Polls read on the form's thread up to 600 times, 100 ms apart (about a minute), and
        /// returns the last value even when done never held, so the caller's assertion shows what
        /// was seen.
        /// </summary>
        static T waitFor<T>(Form form, Func<T> read, Func<T, bool> done)
        {
            T value = default(T);
            for (int i = 0; i < 600; i++)
            {
                value = (T)form.Invoke(read);
                if (done(value))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            return value;
        }

        [Fact]
        public void WindowShowsThePluggedInDeviceAndThePleaseConnectPageWhenItIsGone()
        {
            TestEnvironment.Metadata("");
            TestEnvironment.ResetConnections();
            TestEnvironment.Plug(portName);
            // An empty file at the /dev path is what makes the window see the port; deleting it
            // later acts as the unplug.
            File.WriteAllText(port, "");
            MainForm form = null;
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                form = new MainForm(false, false);
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if the window never closes.
            thread.IsBackground = true;
            thread.Start();
            try
            {
                Assert.True(shown.Wait(TimeSpan.FromSeconds(60)));
                // The page is looked up afresh on each call, since the window adds and removes it
                // on its own thread.
                Func<DeviceConfigPage> page = () => field<Dictionary<string, DeviceConfigPage>>(form, "pages").TryGetValue(port, out DeviceConfigPage found) ? found : null;
                Func<string> shownValues = () => page() == null ? null : string.Join("|", field<Label>(page(), "DeviceVersion").Text,
                    field<ComboBox>(page(), "VoicePromptLanguage").SelectedIndex, field<ComboBox>(page(), "AutoPowerOffInterval").SelectedIndex,
                    field<CheckBox>(page(), "BTVolumePromptsActive").Checked);

                Assert.Equal("v1.2.1.7|1|2|False", waitFor(form, shownValues, values => values == "v1.2.1.7|1|2|False"));

                // Revert changes: the fields return to the device's values.
                form.Invoke(new Action(() =>
                {
                    page().updateDeviceButton_Click(form, EventArgs.Empty); // opens the Settings tab
                    field<ComboBox>(page(), "VoicePromptLanguage").SelectedIndex = 0;
                    field<Button>(page(), "RevertChangesButton").PerformClick();
                }));
                // Revert runs inside the same Invoke as the change, so the values can be read at
                // once without polling.
                Assert.Equal("v1.2.1.7|1|2|False", form.Invoke(shownValues));

                File.Delete(port);
                DeviceConfigPage noDevicePage = field<DeviceConfigPage>(form, "noDevicePage");
                Assert.True(waitFor(form, () => noDevicePage.Visible && page() == null, gone => gone));
            }
            finally
            {
                File.Delete(port);
                // Closing on the UI thread ends Application.Run so the thread can finish; the join
                // is bounded so a stuck loop cannot hang the run.
                form?.Invoke(new Action(form.Close));
                thread.Join(TimeSpan.FromSeconds(30));
            }
        }
    }
}
