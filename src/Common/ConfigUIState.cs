/*
 * Carries a name, five integer selection indices and two on/off flags as public mutable fields,
 * with no constructor, validation or behaviour of its own.
 */
namespace Common
{
    using System.Resources;
    public class ConfigUIState
    {
        public string Name;
        public int VoicePromptLanguageSelectedIndex;
        public int MutedNotificationIntervalSelectedIndex;
        public int AutoPowerOffIntervalSelectedIndex;
        public int LowBatteryNotificationIntervalSelectedIndex;
        public bool BTVolumePromptsActive;
        public int DeviceTypeSelectedIndex;
        public bool SpeechActivationEnabled;
    }

}
