/*
 * Drives DeviceUpdater's device jobs (connect, remove, settings upload and local install) against
 * device folders copied from the sample under a separate tty name per test. Results are checked
 * through the Recorder's event records and the files each job leaves in its device folder. Most
 * tests plug a fresh copy and then call connect, so the device is already in StatusConnected
 * before the job under test runs. Settings are checked by reading the device's nv.xml back with
 * setting, so a test sees what was written to the device rather than what the UI state holds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xunit;
using Status = Common.DeviceUpdater.StatusBarMessageEnum;

namespace Common.Tests
{
    /// <summary>
    /// The device jobs through DeviceUpdater, with the device stand-in on PATH.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// Raises a USB event for this port only and asserts StatusConnected as soon as the await
        /// returns, so the connect job must report its status before OnUsbEvent completes; the
        /// returned Recorder already holds the port's UI state and version.
        /// </summary>
        static async Task<Recorder> connect(string port)
        {
            Recorder recorder = TestEnvironment.NewUpdater();
            await recorder.Updater.OnUsbEvent(new List<string> { port });
            Assert.Equal(Status.StatusConnected, recorder.Status[port]);
            return recorder;
        }

        /// <summary>
        /// Reads one setting from the device folder's nv.xml: the inner text of the first member
        /// with that name under any item but bt_factory_name. A member found nowhere makes
        /// SelectSingleNode return null, and the call then throws.
        /// </summary>
        static string setting(string name, string member)
        {
            var doc = new XmlDocument();
            doc.Load(TestEnvironment.DeviceFile(name, "nv.xml"));
            // bt_factory_name also has a dev_name.
            return doc.SelectSingleNode("//item[@name!='bt_factory_name']//member[@name='" + member + "']").InnerText;
        }

        [Fact]
        public async Task PluggedInDeviceShowsItsVersionAndSettingsAndIsLogged()
        {
            // Plug deletes any folder left under this name before copying, so each test starts
            // from the unchanged sample.
            string port = TestEnvironment.Plug("ttyT1");

            Recorder recorder = await connect(port);

            Assert.Equal("v1.2.1.7", recorder.DeviceVersion[port]);
            ConfigUIState state = recorder.UI[port];
            Assert.Equal("Coach 7", state.Name);
            Assert.Equal(1, state.VoicePromptLanguageSelectedIndex);
            Assert.Equal(3, state.MutedNotificationIntervalSelectedIndex);
            Assert.Equal(4, state.LowBatteryNotificationIntervalSelectedIndex);
            Assert.Equal(2, state.AutoPowerOffIntervalSelectedIndex);
            Assert.False(state.BTVolumePromptsActive);
            Assert.False(state.SpeechActivationEnabled);
            // GetDeviceVersion gives a labelled text whose number has no leading v, unlike the
            // SetDeviceVersion event.
            Assert.EndsWith(": 1.2.1.7", recorder.Updater.GetDeviceVersion());
            // The log is read from the system temp folder; matching this test's own port name ties
            // the ping line to this device.
            string log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "C4Updater.log"));
            Assert.Contains("Pinging " + port, log);
            Assert.Contains("c4_diag.exe: pkgid 01020107 v1.2.1.7", log);
        }

        [Fact]
        public async Task PortWithoutDeviceEndsOnPingFailed()
        {
            Recorder recorder = TestEnvironment.NewUpdater();

            // No device folder exists behind this node, so the ping gets no answer.
            await recorder.Updater.OnUsbEvent(new List<string> { "/dev/ttyNoDevice" });

            Assert.Equal(Status.StatusPingFailed, recorder.Status["/dev/ttyNoDevice"]);
        }

        [Fact]
        public async Task OtherVariantIsNotSupported()
        {
            string port = TestEnvironment.Plug("ttyT2");
            // Overwriting the copied variant file before the updater exists makes this device
            // report a variant the updater rejects; it shows the notice and never builds a UI
            // state for the port.
            File.WriteAllText(TestEnvironment.DeviceFile("ttyT2", "variant"), "3");
            Recorder recorder = TestEnvironment.NewUpdater();

            await recorder.Updater.OnUsbEvent(new List<string> { port });

            Assert.Contains("wrong variant", recorder.Messages);
            Assert.False(recorder.UI.ContainsKey(port));
        }

        [Fact]
        public async Task SecondDeviceOutsideDevelopmentModeIsDropped()
        {
            string first = TestEnvironment.Plug("ttyT3");
            string second = TestEnvironment.Plug("ttyT4");
            Recorder recorder = await connect(first);

            // The event lists the connected device again together with a new one; the expected
            // order says the second is removed before the multiple-devices notice, and no status
            // is ever set for it.
            await recorder.Updater.OnUsbEvent(new List<string> { first, second });

            Assert.Equal(new[] { "removed " + second, "multiple devices" }, recorder.Messages);
            Assert.False(recorder.Status.ContainsKey(second));
        }

        [Fact]
        public async Task UploadedSettingsReachTheDevice()
        {
            string port = TestEnvironment.Plug("ttyT5");
            Recorder recorder = await connect(port);
            ConfigUIState state = recorder.UI[port];
            // Every field is moved away from the sample's values checked in the first test, so
            // each assertion below can only pass if the upload wrote that field.
            state.VoicePromptLanguageSelectedIndex = 2;
            state.MutedNotificationIntervalSelectedIndex = 7;
            state.LowBatteryNotificationIntervalSelectedIndex = 0;
            state.AutoPowerOffIntervalSelectedIndex = 5;
            state.BTVolumePromptsActive = true;
            state.SpeechActivationEnabled = true;

            await recorder.Updater.UploadConfig(port, state);

            Assert.Equal(Status.StatusUploadConfigComplete, recorder.Status[port]);
            // nv.xml holds device values rather than list indexes: indexes 7, 0 and 5 arrive as
            // 300, 0 and 21600, and both booleans as 1.
            Assert.Equal("2", setting("ttyT5", "language"));
            Assert.Equal("300", setting("ttyT5", "mute_duration"));
            Assert.Equal("0", setting("ttyT5", "low_battery_duration"));
            Assert.Equal("21600", setting("ttyT5", "auto_power_off_s"));
            Assert.Equal("1", setting("ttyT5", "bt_vol_prompts_active"));
            Assert.Equal("1", setting("ttyT5", "dtx"));
            Assert.False(File.Exists(TestEnvironment.DeviceFile("ttyT5", "oprt_mode")), "the device was not reset");
        }

        [Fact]
        public async Task NameOver32CharactersEndsOnUploadFailedAndChangesNothing()
        {
            string port = TestEnvironment.Plug("ttyT6");
            Recorder recorder = await connect(port);
            // A full snapshot of nv.xml, so the failed upload is shown to have written none of the
            // other changed fields either, such as the language.
            string before = File.ReadAllText(TestEnvironment.DeviceFile("ttyT6", "nv.xml"));
            ConfigUIState state = recorder.UI[port];
            state.VoicePromptLanguageSelectedIndex = 2;
            // 33 characters, one over the limit the test's name gives.
            state.Name = new string('n', 33);

            await recorder.Updater.UploadConfig(port, state);

            Assert.Equal(Status.StatusUploadConfigFailed, recorder.Status[port]);
            Assert.Equal(before, File.ReadAllText(TestEnvironment.DeviceFile("ttyT6", "nv.xml")));
        }

        /// <summary>
        /// 1.2.1.7 installs with swupdate_with_provision; 1.2.1.0 takes the provisioning branch
        /// with push_dir_content and nv_load_default.
        /// </summary>
        [Theory]
        [InlineData("01020107")]
        [InlineData("01020100")]
        public async Task UpdateFromLocalInstallsThePackageAndWritesTheSettingsBack(string deviceVersion)
        {
            // Plug overwrites pkgid.txt with the given hex version, so the same sample runs once
            // per install path named in the summary.
            string port = TestEnvironment.Plug("ttyT8", deviceVersion);
            Recorder recorder = await connect(port);

            // The package zip is built once per run from the update_package folder and reused by
            // later calls.
            Utils.Result result = await recorder.Updater.UpdateFromLocal(port, TestEnvironment.PackageZip());

            // result.Error becomes the failure message if the install reports no success.
            Assert.True(result.Success, result.Error);
            Assert.Equal(Status.StatusUploadConfigComplete, recorder.Status[port]);
            Assert.Equal("v1.2.2.0", recorder.DeviceVersion[port]);
            Assert.Equal("01020200", File.ReadAllText(TestEnvironment.DeviceFile("ttyT8", "pkgid.txt")).Trim());
            // The name read at connect is back in nv.xml after the install, so the settings were
            // written back.
            Assert.Equal("Coach 7", setting("ttyT8", "dev_name"));
            Assert.True(File.Exists(TestEnvironment.DeviceFile("ttyT8", "fs/prompts/english/power_on.raw")));
            Assert.Equal("C4-000123", File.ReadAllText(TestEnvironment.DeviceFile("ttyT8", "fs/priv/nv/serial_no")).Trim());
            // The install's progress bar: 3 prompts + PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS, ending full.
            List<int> install = recorder.ProgressSteps.Where(step => step.Item1 == 34).Select(step => step.Item2).ToList();
            // Range(0, 35) is 0 through 34: every value from empty to the maximum of 34, in order
            // and each once.
            Assert.Equal(Enumerable.Range(0, 35), install);
        }

        [Fact]
        public async Task UnpluggedDeviceIsRemoved()
        {
            string port = TestEnvironment.Plug("ttyT9");
            Recorder recorder = await connect(port);

            // An event with an empty port list means every known device is gone.
            await recorder.Updater.OnUsbEvent(new List<string>());

            Assert.Contains("removed " + port, recorder.Messages);
            // With no device left, the version text falls back to --.
            Assert.EndsWith(": --", recorder.Updater.GetDeviceVersion());
        }
    }
}
