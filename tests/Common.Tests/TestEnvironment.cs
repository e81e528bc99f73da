using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests share the process environment (PATH, C4_DEVICE_DIR, C4_UPDATE_URL) and singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests
{
    /// <summary>
    /// Puts the device stand-in on PATH, keeps the emulated devices in a folder of this run and
    /// points C4_UPDATE_URL at a file the test writes, so that no test asks the real server.
    /// </summary>
    static class TestEnvironment
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string Devices = Path.Combine(Path.GetTempPath(), "c4-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string SampleDevice = Path.Combine(Root, "stubs", "devices", "sample");

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("C4_DEVICE_DIR", Devices);
            Directory.CreateDirectory(Devices);
        }

        /// <summary>
        /// Copies the sample device to the port, optionally with another version (hex pkgid).
        /// </summary>
        public static string Plug(string name, string pkgid = null)
        {
            string dir = Path.Combine(Devices, name);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            foreach (string file in Directory.GetFiles(SampleDevice, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dir, file.Substring(SampleDevice.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            if (pkgid != null)
            {
                File.WriteAllText(Path.Combine(dir, "pkgid.txt"), pkgid);
            }
            return "/dev/" + name;
        }

        public static string DeviceFile(string name, string file)
        {
            return Path.Combine(Devices, name, file);
        }

        public static string PackageZip()
        {
            string zip = Path.Combine(Devices, "update.zip");
            if (!File.Exists(zip))
            {
                ZipFile.CreateFromDirectory(Path.Combine(Root, "stubs", "update_package"), zip);
            }
            return zip;
        }

        /// <summary>
        /// Writes the update metadata and points C4_UPDATE_URL at it.
        /// </summary>
        public static void Metadata(string text)
        {
            string path = Path.Combine(Devices, "metadata-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("C4_UPDATE_URL", "file://" + path);
        }

        /// <summary>
        /// A DeviceUpdater with a fresh APIConnection, reading the given metadata. DeviceConnection
        /// captures the synchronization context when it is first made: a plain one runs what is
        /// posted to it on the thread pool.
        /// </summary>
        public static Recorder NewUpdater(string metadata = "")
        {
            Metadata(metadata);
            ResetConnections();
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return new Recorder(new DeviceUpdater());
        }

        /// <summary>
        /// Drops the APIConnection and DeviceConnection singletons, so that the next DeviceUpdater
        /// makes new ones, and lets tool calls run again after a DeviceUpdater.Dispose.
        /// </summary>
        public static void ResetConnections()
        {
            const BindingFlags privateStatic = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(APIConnection).GetField("_instance", privateStatic).SetValue(null, null);
            typeof(DeviceConnection).GetField("_instance", privateStatic).SetValue(null, null);
            typeof(DeviceConnection).GetNestedType("ProcessHandler", BindingFlags.NonPublic).GetField("_Disposing", privateStatic).SetValue(null, false);
        }
    }

    /// <summary>
    /// Records what a DeviceUpdater tells the window.
    /// </summary>
    class Recorder
    {
        public readonly DeviceUpdater Updater;
        public readonly ConcurrentDictionary<string, DeviceUpdater.StatusBarMessageEnum> Status = new ConcurrentDictionary<string, DeviceUpdater.StatusBarMessageEnum>();
        public readonly ConcurrentDictionary<string, ConfigUIState> UI = new ConcurrentDictionary<string, ConfigUIState>();
        public readonly ConcurrentDictionary<string, string> DeviceVersion = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentDictionary<string, int> ProgressMax = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Each progress value with the maximum it was set under.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<int, int>> ProgressSteps = new ConcurrentQueue<Tuple<int, int>>();
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        public Recorder(DeviceUpdater updater)
        {
            Updater = updater;
            updater.SetStatusBarMessage += (port, message, args) => Status[port] = message;
            updater.UpdateConfigUI += (port, state) => UI[port] = state;
            updater.SetDeviceVersion += (port, version) => DeviceVersion[port] = version;
            updater.SetProgressBarMaxValue += (port, max) => ProgressMax[port] = max;
            updater.SetProgressBarValue += (port, value) => ProgressSteps.Enqueue(Tuple.Create(ProgressMax.GetOrAdd(port, 100), value));
            updater.RemoveDevice += port => Messages.Enqueue("removed " + port);
            updater.MessageBoxMultipleDevices += () => Messages.Enqueue("multiple devices");
            updater.MessageBoxWrongDeviceVariant += text => Messages.Enqueue("wrong variant");
            updater.MessageBoxNewerSoftwareAvailable += link => Messages.Enqueue("newer software " + link);
            updater.MessageBoxDeviceFoundNewUpdate += (port, caption, text) => Messages.Enqueue("new update " + port);
        }
    }
}
