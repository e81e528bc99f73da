/*
 * Tests DeviceConfig by editing the sample device's nv.xml in memory and passing it through
 * FromXML and SaveXML by way of temporary files. The tests cover out-of-range values, the upgrade
 * of an older codec section, a missing codec section, and a round trip of a UI state.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Common.Tests
{
    public class DeviceConfigTests
    {
        /// <summary>
        /// Loads a fresh copy on each call, so one test's edits never reach another.
        /// </summary>
        static XmlDocument sampleSettings()
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(TestEnvironment.SampleDevice, "nv.xml"));
            return doc;
        }

        /// <summary>
        /// FromXML takes a path, so the document goes through a temp file. The assertion shows the
        /// parse error on failure.
        /// </summary>
        static DeviceConfig read(XmlDocument doc)
        {
            string path = Path.GetTempFileName();
            doc.Save(path);
            Utils.Result<DeviceConfig> result = DeviceConfig.FromXML(path);
            File.Delete(path);
            Assert.True(result.Success, result.Error);
            return result.Data;
        }

        /// <summary>
        /// The reverse trip: SaveXML writes the file, which is then reloaded for XPath checks.
        /// </summary>
        static XmlDocument save(DeviceConfig config)
        {
            string path = Path.GetTempFileName();
            config.SaveXML(path);
            var saved = new XmlDocument();
            saved.Load(path);
            File.Delete(path);
            return saved;
        }

        static XmlNode member(XmlDocument doc, string name)
        {
            // Takes the first member of that name anywhere in the document, or null when there is
            // none.
            return doc.SelectSingleNode("//member[@name='" + name + "']");
        }

        [Fact]
        public void OutOfRangeValuesReadWithTheFieldsDefaults()
        {
            XmlDocument doc = sampleSettings();
            // Each edit puts a value in a field that does not fit it, and the assertions state
            // what each one reads as.
            member(doc, "low_battery_duration").InnerText = "500";
            member(doc, "language").InnerText = "7";
            member(doc, "bt_vol_prompts_active").InnerText = "yes";
            member(doc, "auto_power_off_s").InnerText = "5000";

            ConfigUIState state = read(doc).GetUIState();

            Assert.Equal(7, state.LowBatteryNotificationIntervalSelectedIndex); // 300 s
            Assert.Equal(0, state.VoicePromptLanguageSelectedIndex);
            Assert.True(state.BTVolumePromptsActive);
            Assert.Equal(3, state.AutoPowerOffIntervalSelectedIndex); // snapped to 3600 s
            // This field is left unedited as a control.
            Assert.Equal(3, state.MutedNotificationIntervalSelectedIndex); // 60 s as in the file
        }

        [Fact]
        public void OldCodecSectionIsUpgradedWithTheAddedMembersDefaults()
        {
            XmlDocument doc = sampleSettings();
            XmlElement codec = (XmlElement)doc.SelectSingleNode("//item[@name='codec_opus']");
            // Marks the section with an older version, removes the members the newer version
            // holds, and adds etsi_bitrate, which the upgrade must drop.
            codec.SetAttribute("version", "0x200731");
            foreach (string added in new[] { "enable_comfort_noise", "enable_periodic_dtx_frame", "lbr_mode_enabled", "lbr_bitrate", "lbr_slot_capacity" })
            {
                codec.RemoveChild(member(doc, added));
            }
            XmlElement etsi = doc.CreateElement("member");
            etsi.SetAttribute("name", "etsi_bitrate");
            etsi.InnerText = "20000";
            codec.AppendChild(etsi);
            // A changed value that the upgrade must keep.
            member(doc, "bitrate").InnerText = "17000";

            // Reading and then saving is what runs the upgrade.
            XmlDocument saved = save(read(doc));

            XmlNode upgraded = saved.SelectSingleNode("//item[@name='codec_opus']");
            Assert.Equal("0x210319", upgraded.Attributes["version"].Value);
            Assert.Null(member(saved, "etsi_bitrate"));
            Assert.Equal("17000", member(saved, "bitrate").InnerText);
            Assert.Equal("0", member(saved, "enable_comfort_noise").InnerText);
            Assert.Equal("0", member(saved, "enable_periodic_dtx_frame").InnerText);
            Assert.Equal("1", member(saved, "lbr_mode_enabled").InnerText);
            Assert.Equal("9600", member(saved, "lbr_bitrate").InnerText);
            Assert.Equal("121", member(saved, "lbr_slot_capacity").InnerText);
        }

        [Fact]
        public void MissingCodecSectionIsSavedWithTheDefaults()
        {
            XmlDocument doc = sampleSettings();
            XmlNode codec = doc.SelectSingleNode("//item[@name='codec_opus']");
            // Removes the whole codec item, so every member on saving must come from defaults.
            codec.ParentNode.RemoveChild(codec);

            XmlDocument saved = save(read(doc));

            Assert.Equal("18300", member(saved, "bitrate").InnerText);
            Assert.Equal("1", member(saved, "dtx").InnerText);
            Assert.Equal("121", member(saved, "lbr_slot_capacity").InnerText);
        }

        [Fact]
        public void SavedSettingsReadBackToTheSameUIState()
        {
            DeviceConfig config = read(sampleSettings());
            // A state with every field that Describe compares set.
            var changed = new ConfigUIState
            {
                Name = "Field unit 12",
                VoicePromptLanguageSelectedIndex = 2,
                MutedNotificationIntervalSelectedIndex = 1,
                AutoPowerOffIntervalSelectedIndex = 5,
                LowBatteryNotificationIntervalSelectedIndex = 4,
                BTVolumePromptsActive = true,
                DeviceTypeSelectedIndex = 2,
                SpeechActivationEnabled = true
            };
            // Applies the state to the config before it is saved.
            Assert.True(config.ReadFromUI(changed).Success);

            // Comparing text means xUnit shows both states in full on a mismatch.
            Assert.Equal(Describe(changed), Describe(read(save(config)).GetUIState()));
        }

        /// <summary>
        /// The state's fields as one text, to compare two states.
        /// </summary>
        internal static string Describe(ConfigUIState state)
        {
            // Joins the fields in a fixed order with "|", so two states compare as two strings.
            return string.Join("|", state.Name, state.VoicePromptLanguageSelectedIndex, state.MutedNotificationIntervalSelectedIndex, state.AutoPowerOffIntervalSelectedIndex,
                state.LowBatteryNotificationIntervalSelectedIndex, state.BTVolumePromptsActive, state.DeviceTypeSelectedIndex, state.SpeechActivationEnabled);
        }
    }
}
