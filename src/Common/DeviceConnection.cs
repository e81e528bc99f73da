/*
 * Runs operations on a device behind a serial port by launching the c4_diag.exe and
 * send_diag_command.exe command-line tools and turning their exit codes and output lines into
 * Utils.Result values. The public device operations each mark the port busy in a shared set, run
 * their *_main worker, and free the port in a finally block, so a second call on the same port
 * fails at once instead of overlapping. Workers chain tool runs through C4Diag or SendDiagCmd into
 * ProcessHandler.RunProcessAsync, whose task completes with the tool's exit code, or -1 if it
 * could not start. Output lines go to per-call handlers on the scheduler captured when the
 * singleton was built, and UploadUpdate reports progress one tick at a time through
 * UploadProgressOnPort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// Tool failures are returned as Fail results, each also written to the logger, rather than
    /// thrown; calls are not queued, only refused while the same port is busy.
    /// </summary>
    class DeviceConnection
    {
        /// <summary>
        /// Progress ticks the update emits besides the prompt files: 1 after the log removal, 3
        /// backup steps, 12 file removals, 1 after swupdate, 3 for the nv restore branch and 1 at
        /// the end make 21, and the other 10 come from the "write complete" lines that swupdate
        /// prints for the firmware files. Keep this in step with the UploadProgressOnPort calls in
        /// uploadUpdate_main.
        /// </summary>
        public static int PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS = 31;

        /// <summary>
        /// Raised with the port name once per progress tick during UploadUpdate, both from the
        /// worker and from output handlers on "write complete" lines; it is invoked without a null
        /// check, so a handler has to be attached before UploadUpdate starts.
        /// </summary>
        public event Action<string> UploadProgressOnPort;

        /// <summary>
        /// Private, so instances come only from GetConnection. SetMainThread captures the scheduler
        /// of the current SynchronizationContext, which throws when the constructing thread has
        /// none, so the first GetConnection call must run on a thread that has one, such as the
        /// Windows Forms UI thread.
        /// </summary>
        private DeviceConnection()
        {
            logger = Logger.GetLogger();
            busyDevices = new HashSet<String>();
            ProcessHandler.SetMainThread();
        }

        /// <summary>
        /// Creates the single instance on the first call and returns that same object on every
        /// later call.
        /// </summary>
        public static DeviceConnection GetConnection()
        {
            if (_instance == null)
            {
                _instance = new DeviceConnection();
            }
            return _instance;
        }

        /// <summary>
        /// Kills every tool process still tracked and sets the flag that stops RunProcessAsync from
        /// launching more; the class does not implement IDisposable, so this has to be called
        /// explicitly.
        /// </summary>
        public void Dispose()
        {
            ProcessHandler.CleanUp();
        }

        /// <summary>
        /// Matches the port string exactly, so differently spelled names for one port count as
        /// separate devices.
        /// </summary>
        public bool IsBusy(String ComPort)
        {
            return busyDevices.Contains(ComPort);
        }

        /// <summary>
        /// Succeeds only when send_diag_command exits with 0; its output is just logged by the
        /// default handler.
        /// </summary>
        async Task<Utils.Result> ping_main(String ComPort)
        {
            var res = await SendDiagCmd(ComPort, "ping");
            if (res != 0)
            {
                logger.Print(String.Format("ERROR: {0} ping failure: {1}", ComPort, res), true);
                return Utils.Result.Fail(String.Format("ERROR: {0} ping failure {1}", ComPort, res));
            }
            return Utils.Result.Ok();
        }

        /// <summary>
        /// Pattern shared by every public operation: refuse if the port is already in busyDevices,
        /// otherwise claim it, run the worker, and release it in finally so an exception or a
        /// failure result still frees the port. The check and the Add both happen before the first
        /// await, so on one thread no second call can slip in between them.
        /// </summary>
        public async Task<Utils.Result> Ping(String ComPort)
        {
            if (IsBusy(ComPort))
            {
                return Utils.Result.Fail("ERROR: Device " + ComPort + " is busy.");
            }
            busyDevices.Add(ComPort);
            try
            {
                return await ping_main(ComPort);
            }
            finally
            {
                busyDevices.Remove(ComPort);
            }
        }

        /// <summary>
        /// Reads the variant_mode item and decodes it from the tool's output lines rather than from
        /// its exit code.
        /// </summary>
        async Task<Utils.Result<ulong>> getVariant_main(string ComPort)
        {
            // 0xFFFFFFFF marks that no value was seen; it remains only if no line matched, so a
            // device value of exactly 0xFFFFFFFF is also reported as a failure.
            ulong variant = 0xFFFFFFFF;
            int res = await SendDiagCmd(ComPort, "nv_read variant_mode", null, delegate (object sender, DataReceivedEventArgs e, object userData)
            {
                ProcessHandler.defaultStdoutHandler(sender, e, userData);
                if (e.Data == null) { return; }
                // Both markers must be on the same line; stdout and stderr lines both reach this
                // handler.
                if (e.Data.Contains("nv_read unpack") && e.Data.Contains("nv_data"))
                {
                    String nvData = e.Data.TrimEnd();
                    // The last 8 characters after trimming are four hex bytes in little-endian
                    // order: for a line ending in 01020304 the pairs 01, 02, 03 and 04 land in
                    // bits 0, 8, 16 and 24, giving 0x04030201.
                    String hexStr = nvData.Substring(nvData.Length - 8);
                    variant = Convert.ToUInt32(hexStr.Substring(0, 2), 16);
                    variant |= Convert.ToUInt32(hexStr.Substring(2, 2), 16) << 0x8;
                    variant |= Convert.ToUInt32(hexStr.Substring(4, 2), 16) << 0x10;
                    variant |= Convert.ToUInt32(hexStr.Substring(6, 2), 16) << 0x18;
                }
                else if (e.Data.Contains("ENOENT"))
                {
                    // A missing item (ENOENT in the output) reads as variant 0 rather than as an
                    // error.
                    variant = 0;
                }
            });

            // res appears only in the message; success depends solely on whether a value was
            // parsed.
            if (variant == 0xFFFFFFFF)
            {
                String logStr = String.Format("ERROR: {0} dialog failure. Failed to read variant_mode: {1}", ComPort, res);
                logger.Print(logStr, true);
                return Utils.Result<ulong>.Fail(logStr);
            }

            return Utils.Result<ulong>.Ok(variant);
        }

        public async Task<Utils.Result<ulong>> GetVariant(String ComPort)
        {
            if (IsBusy(ComPort))
            {
                return Utils.Result<ulong>.Fail("ERROR: Device " + ComPort + " is busy.");
            }
            busyDevices.Add(ComPort);
            try
            {
                return await getVariant_main(ComPort);
            }
            finally
            {
                busyDevices.Remove(ComPort);
            }
        }

        /// <summary>
        /// Needs both a zero exit code and at least one line containing pkgid; if several such
        /// lines appear, the last one parsed wins.
        /// </summary>
        async Task<Utils.Result<ulong>> getVersion_main(string ComPort)
        {
            ulong version = 0;
            bool found = false;
            int res = await C4Diag(ComPort, "version", null, delegate (object sender, DataReceivedEventArgs e, object userData)
            {
                ProcessHandler.defaultStdoutHandler(sender, e, userData);
                if (e.Data != null && e.Data.Contains("pkgid"))
                {
                    version = Utils.VersionFromString(e.Data);
                    found = true;
                }
            });

            if (res != 0)
            {
                logger.Print(String.Format("ERROR: {0} dialog failure: {1}", ComPort, res), true);
                return Utils.Result<ulong>.Fail(String.Format("ERROR: {0} version failure: {1}", ComPort, res));
            }

            if (!found)
            {
                logger.Print("ERROR: No version found on " + ComPort + ".", true);
                return Utils.Result<ulong>.Fail("ERROR: No version found on " + ComPort + ".");
            }

            return Utils.Result<ulong>.Ok(version);
        }

        public async Task<Utils.Result<ulong>> GetVersion(String ComPort)
        {
            if (IsBusy(ComPort))
            {
                return Utils.Result<ulong>.Fail("ERROR: Device " + ComPort + " is busy.");
            }
            busyDevices.Add(ComPort);
            try
            {
                return await getVersion_main(ComPort);
            }
            finally
            {
                busyDevices.Remove(ComPort);
            }
        }

        /// <summary>
        /// Resolved against the application's base directory, not the working directory, so the
        /// schema has to sit in a Resources folder beside the executable.
        /// </summary>
        String getSchemaPath()
        {
            return Path.Combine(System.AppContext.BaseDirectory, "Resources", "nv_schema.xml");
        }

        /// <summary>
        /// Returns the path of a temporary file holding the config the tool read; on success the
        /// caller owns that file and has to delete it, while the item list file is always removed
        /// here.
        /// </summary>
        async Task<Utils.Result<string>> getConfig_main(String ComPort)
        {
            string tempDir = null;
            string itemsDir = null;
            try
            {
                // Path.GetTempFileName creates an empty file and returns its path, so itemsDir and
                // tempDir both name files; tempDir is passed to the tool as its output target.
                itemsDir = Path.GetTempFileName();
                tempDir = Path.GetTempFileName();
                // One supported item name per line, separated by \n only.
                File.WriteAllText(itemsDir, string.Join("\n", DeviceConfig.SupportedItemsList));
            }
            catch (Exception ex)
            {
                // If creating the second file fails, the first is already on disk and is removed
                // here; File.Delete does not throw for a path that does not exist.
                if (itemsDir != null)
                {
                    File.Delete(itemsDir);
                }
                if (tempDir != null)
                {
                    File.Delete(tempDir);
                }
                logger.Print("ERROR: Failed to allocate temporary files for config: " + ex.Message, true);
                return Utils.Result<string>.Fail("ERROR: Failed to allocate temporary files for config: " + ex.Message);
            }

            // Paths are wrapped in quotes because the command string is appended unquoted after -c
            // and temporary or install paths can contain spaces.
            int res = await C4Diag(ComPort, "nv_read \"" + getSchemaPath() + "\" \"" + itemsDir + "\" \"" + tempDir + "\"");

            if (itemsDir != null)
            {
                File.Delete(itemsDir);
            }

            if (res != 0)
            {
                // On failure the output file is deleted so no file is handed to the caller.
                if (tempDir != null)
                {
                    File.Delete(tempDir);
                }
                logger.Print(String.Format("ERROR: Failed to read config from {0}: {1}", ComPort, res), true);
                return Utils.Result<string>.Fail(String.Format("ERROR: Failed to read config from {0}: {1}", ComPort, res));
            }

            return Utils.Result<string>.Ok(tempDir);
        }

        public async Task<Utils.Result<string>> GetConfig(String ComPort)
        {
            if (IsBusy(ComPort))
            {
                return Utils.Result<string>.Fail("ERROR: Device " + ComPort + " is busy.");
            }
            busyDevices.Add(ComPort);
            try
            {
                return await getConfig_main(ComPort);
            }
            finally
            {
                busyDevices.Remove(ComPort);
            }
        }

        /// <summary>
        /// Three steps, each stopping at the first nonzero exit: set operating mode 6 through
        /// send_diag_command, write the XML against the bundled schema with c4_diag, then reset the
        /// device with "reset 1"; the write is attempted only after the mode switch succeeded.
        /// </summary>
        async Task<Utils.Result> uploadConfig_main(String ComPort, String XMLFilePath)
        {
            int res = await SendDiagCmd(ComPort, "set_oprt_mode 6");
            if (res != 0)
            {
                String logStr = String.Format("ERROR: Failed to set operating mode on {0}: {1}", ComPort, res);
                logger.Print(logStr, true);
                return Utils.Result.Fail(logStr);
            }

            res = await C4Diag(ComPort, "nv_write \"" + getSchemaPath() + "\" \"" + XMLFilePath + "\"");

            if (res != 0)
            {
                String logStr = String.Format("ERROR: Failed to write configuration to the device on {0}: {1}", ComPort, res);
                logger.Print(logStr, true);
                return Utils.Result.Fail(logStr);
            }

            res = await C4Diag(ComPort, "reset 1");
            if (res != 0)
            {
                String logStr = String.Format("ERROR: Failed to reset device on {0}: {1}", ComPort, res);
                logger.Print(logStr, true);
                return Utils.Result.Fail(logStr);
            }
            return Utils.Result.Ok();
        }

        public async Task<Utils.Result> UploadConfig(String ComPort, String XMLFilePath)
        {
            if (IsBusy(ComPort))
            {
                return Utils.Result.Fail("ERROR: Device " + ComPort + " is busy.");
            }

            busyDevices.Add(ComPort);
            try
            {
                return await uploadConfig_main(ComPort, XMLFilePath);
            }
            finally
            {
                busyDevices.Remove(ComPort);
            }
        }

        /// <summary>
        /// Flashes the update found in UpdateBinPath and returns the version the device reports
        /// after its reset. Ticks are raised in a fixed order counted by
        /// PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS, plus one per "write complete" line
        /// while prompt folders are pushed.
        /// </summary>
        async Task<Utils.Result<ulong>> uploadUpdate_main(String ComPort, ulong DeviceVersion, String UpdateBinPath, ulong UpdateVersion)
        {
            logger.Print("Running update on " + ComPort);

            // Exit code ignored, so a failed /log removal does not stop the update.
            await SendDiagCmd(ComPort, "fs_rmdir /log", UpdateBinPath);

            UploadProgressOnPort(ComPort);

            // fs_read copies the device file into UpdateBinPath, the working directory, and
            // fs_write puts it back under /priv/nv; the write is skipped when the read fails, for
            // example when the file is absent.
            int res = await SendDiagCmd(ComPort, "fs_read /priv/serial_no serial_no", UpdateBinPath);
            if (res == 0)
            {
                await SendDiagCmd(ComPort, "fs_write serial_no /priv/nv/serial_no", UpdateBinPath);
            }

            UploadProgressOnPort(ComPort);

            res = await SendDiagCmd(ComPort, "fs_read /priv/mfg_date mfg_date", UpdateBinPath);
            if (res == 0)
            {
                await SendDiagCmd(ComPort, "fs_write mfg_date /priv/nv/mfg_date", UpdateBinPath);
            }

            UploadProgressOnPort(ComPort);

            // These three copies must come before the removal loop below, which deletes serial_no,
            // mfg_date and mesh_network_db from /priv.
            res = await SendDiagCmd(ComPort, "fs_read /priv/mesh_network_db mesh_network_db", UpdateBinPath);
            if (res == 0)
            {
                await SendDiagCmd(ComPort, "fs_write mesh_network_db /priv/nv/mesh_network_db", UpdateBinPath);
            }

            UploadProgressOnPort(ComPort);

            // Twelve entries, one tick each; removal results are ignored.
            List<string> rmFiles = new List<string>();
            rmFiles.Add("serial_no");
            rmFiles.Add("mfg_date");
            rmFiles.Add("appmodecfg");
            rmFiles.Add("bt_cfg");
            rmFiles.Add("device_id");
            rmFiles.Add("nvlogcfg");
            rmFiles.Add("logcfg");
            rmFiles.Add("radio_cfg");
            rmFiles.Add("uitaskcfg");
            rmFiles.Add("opuscfg");
            rmFiles.Add("mesh_network_db");
            rmFiles.Add("appcfg");
            foreach (var file in rmFiles)
            {
                await SendDiagCmd(ComPort, "fs_rmfile /priv/" + file, UpdateBinPath);
                UploadProgressOnPort(ComPort);
            }

            // Versions are compared as plain unsigned numbers. Example: DeviceVersion 0x01020105
            // is below 0x01020107, so doProvisioning is true; with DeviceVersion 0x01020200 and
            // UpdateVersion 0x01020300 both tests fail and it is false.
            bool doProvisioning = DeviceVersion < 0x01020107UL || UpdateVersion < 0x01020200UL;

            // When doProvisioning is true, plain swupdate runs and prompts and default nv are
            // pushed separately below; otherwise swupdate_with_provision is used and those steps
            // are replaced by three filler ticks.
            string swupdateCommand = doProvisioning ? "swupdate" : "swupdate_with_provision";
            res = await C4Diag(ComPort, swupdateCommand + " c4_swupdate.xml", UpdateBinPath, delegate (object sender, DataReceivedEventArgs stdout, object userData)
            {
                ProcessHandler.defaultStdoutHandler(sender, stdout, userData);
                if (String.IsNullOrEmpty(stdout.Data))
                {
                    return;
                }

                // Matches only at the start of a line; null and empty lines leave the handler
                // right after the logging call.
                if (stdout.Data.StartsWith("write complete"))
                {
                    UploadProgressOnPort(ComPort);
                }
            });

            if (res != 0)
            {
                String logStr = String.Format("ERROR: Failed to execute software update on {0}: {1}", ComPort, res);
                logger.Print(logStr, true);
                return Utils.Result<ulong>.Fail(logStr);
            }

            UploadProgressOnPort(ComPort);

            if (doProvisioning)
            {
                // Devices below 0x01020101 get push_dir_content, all others push_dir.
                String provisionCommand = DeviceVersion < 0x01020101UL ? "push_dir_content" : "push_dir";
            
                string provisionDataDir = Path.Combine(UpdateBinPath, "configs/prompts");
                // A missing configs/prompts folder is not an error; the push loop is skipped and
                // the update goes on.
                if (Directory.Exists(provisionDataDir))
                {
                    var promptDirs = Directory.GetDirectories(provisionDataDir);
                    foreach (string dirPath in promptDirs)
                    {
                        var dir = Path.GetFileName(dirPath);
                        // Each subfolder is pushed under its own name, relative to UpdateBinPath;
                        // the first folder that fails aborts the whole update.
                        res = await C4Diag(ComPort, provisionCommand + " configs/prompts/" + dir + " " + dir, UpdateBinPath, delegate (object sender, DataReceivedEventArgs stdout, object userData)
                        {
                            ProcessHandler.defaultStdoutHandler(sender, stdout, userData);
                            if (String.IsNullOrEmpty(stdout.Data))
                            {
                                return;
                            }

                            if (stdout.Data.StartsWith("write complete"))
                            {
                                UploadProgressOnPort(ComPort);
                            }
                        });

                        if (res != 0)
                        {
                            String logStr = String.Format("ERROR: Failed to push directory {0}: {1}", dir, res);
                            logger.Print(logStr, true);
                            return Utils.Result<ulong>.Fail(logStr);
                        }
                    }
                }
                // First of the three ticks of this branch, raised on both nv restore paths.
                UploadProgressOnPort(ComPort);

                // Above 0x01020103 the device restores its defaults with one command, and the two
                // ticks after it match the count of the two-step path below.
                if (UpdateVersion > 0x01020103UL)
                {
                    res = await SendDiagCmd(ComPort, "nv_load_default");
                    if (res != 0)
                    {
                        String logStr = String.Format("ERROR: Failed to restore default nv on {0}: {1}", ComPort, res);
                        logger.Print(logStr, true);
                        return Utils.Result<ulong>.Fail(logStr);
                    }
                    UploadProgressOnPort(ComPort);
                    UploadProgressOnPort(ComPort);
                }
                else
                {
                    // A failure here is only logged; the nv_write that follows still decides
                    // success.
                    res = await SendDiagCmd(ComPort, "set_oprt_mode 4", UpdateBinPath);
                    if (res != 0)
                    {
                        logger.Print(String.Format("INFO: Failed to enter programming mode on {0}: {1} (does not work before 1.1.2)", ComPort, res), true);
                    }
                    UploadProgressOnPort(ComPort);

                    // Uses nv_schema.xml and configs/default/nv_items.xml from UpdateBinPath, not
                    // the Resources schema used by GetConfig and UploadConfig.
                    res = await C4Diag(ComPort, "nv_write nv_schema.xml " + Path.Combine("configs", "default", "nv_items.xml"), UpdateBinPath);
                    if (res != 0)
                    {
                        String logStr = String.Format("ERROR: Failed to restore default nv on {0}: {1}", ComPort, res);
                        logger.Print(logStr, true);
                        return Utils.Result<ulong>.Fail(logStr);
                    }
                    UploadProgressOnPort(ComPort);
                }
            }
            else
            {
                // Filler ticks so the total matches the provisioning branch.
                UploadProgressOnPort(ComPort);
                UploadProgressOnPort(ComPort);
                UploadProgressOnPort(ComPort);
            }

            ulong updatedVersion = 0;
            bool foundVersion = false;
            // Resets the device and waits for it to report its version; the pkgid line parsed here
            // becomes the result.
            res = await C4Diag(ComPort, "reset_wait_version", UpdateBinPath, delegate (object sender, DataReceivedEventArgs e, object userData)
            {
                ProcessHandler.defaultStdoutHandler(sender, e, userData);
                if (e.Data != null && e.Data.Contains("pkgid"))
                {
                    updatedVersion = Utils.VersionFromString(e.Data);
                    foundVersion = true;
                }
            });

            if (res != 0)
            {
                String logStr = String.Format("ERROR: {0} reset_wait_version request failure: {1}", ComPort, res);
                logger.Print(logStr, true);
                return Utils.Result<ulong>.Fail(logStr);
            }

            // A zero exit code alone is not enough: the device must also have sent a pkgid line.
            if (!foundVersion)
            {
                String logStr = "ERROR: " + ComPort + " did not send the new version";
                logger.Print(logStr, true);
                return Utils.Result<ulong>.Fail(logStr);
            }

            UploadProgressOnPort(ComPort);

            logger.Print(ComPort + " updated OK\n");
            return Utils.Result<ulong>.Ok(updatedVersion);
        }

        /// <summary>
        /// The port stays busy for the whole update, including the reset and the version wait.
        /// </summary>
        public async Task<Utils.Result<ulong>> UploadUpdate(String ComPort, ulong DeviceVersion, String UpdateBinPath, ulong UpdateVersion)
        {
            if (IsBusy(ComPort))
            {
                return Utils.Result<ulong>.Fail("ERROR: Device " + ComPort + " is busy.");
            }
            busyDevices.Add(ComPort);
            try
            {
                return await uploadUpdate_main(ComPort, DeviceVersion, UpdateBinPath, UpdateVersion);
            }
            finally
            {
                busyDevices.Remove(ComPort);
            }
        }

        /// <summary>
        /// Runs c4_diag.exe with --verbose and the port; cmd is appended unchanged after -c, so any
        /// quoting it needs must already be inside cmd. workingDir becomes the tool's working
        /// directory, which the update steps set to UpdateBinPath, and a null stdoutHandler falls
        /// back to logging.
        /// </summary>
        Task<int> C4Diag(String ComPort, String cmd, String workingDir = null, ProcessHandler.COMStdOutHandler stdoutHandler = null)
        {
            logger.Print("Executing on " + ComPort + ": c4_diag " + cmd);
            return ProcessHandler.RunProcessAsync("c4_diag.exe", "--verbose -p " + ComPort + " -c " + cmd, workingDir, stdoutHandler);
        }

        /// <summary>
        /// Same as C4Diag but launches send_diag_command.exe.
        /// </summary>
        Task<int> SendDiagCmd(String ComPort, String cmd, String workingDir = null, ProcessHandler.COMStdOutHandler stdoutHandler = null)
        {
            logger.Print("Executing on " + ComPort + ": send_diag_command " + cmd);
            return ProcessHandler.RunProcessAsync("send_diag_command.exe", "--verbose -p " + ComPort + " -c " + cmd, workingDir, stdoutHandler);
        }

        static DeviceConnection _instance = null;
        Logger logger;
        /// <summary>
        /// Ports with an operation in progress; entries are added and removed only by the public
        /// wrappers.
        /// </summary>
        HashSet<String> busyDevices;

        /// <summary>
        /// Launches the tools, tracks running processes so CleanUp can kill them, and runs their
        /// output handlers on the captured scheduler.
        /// </summary>
        static class ProcessHandler
        {
            /// <summary>
            /// Guarded by locking on the list itself in RunProcessAsync, the Exited handler and
            /// CleanUp.
            /// </summary>
            static List<Process> processList = new List<Process>();
            public delegate void COMStdOutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData);
            /// <summary>
            /// Set by CleanUp and never cleared.
            /// </summary>
            static bool _Disposing = false;
            /// <summary>
            /// Scheduler of the thread that called SetMainThread; every output line handler runs on
            /// it.
            /// </summary>
            static TaskScheduler mainTaskScheduler;
            /// <summary>
            /// Starts with an empty handler so it can be raised without a null check.
            /// </summary>
            public static event Action<String> LogEvent = delegate (string x) { };

            public static void SetMainThread()
            {
                mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            }

            /// <summary>
            /// userData is the executable name passed by RunProcessAsync; null and empty lines,
            /// such as the null that ends a stream, are not logged.
            /// </summary>
            public static void defaultStdoutHandler(object sender, DataReceivedEventArgs stdout, object userData)
            {
                if (!string.IsNullOrEmpty(stdout.Data))
                {
                    Logger.GetLogger().Print("\t" + userData + ": " + stdout.Data);
                }
            }

            /// <summary>
            /// Returns a task that completes with the tool's exit code, or -1 if the process could
            /// not start or its exit could not be read. The task is completed from the Exited
            /// event, so the caller resumes only after that handler has run.
            /// </summary>
            public static Task<int> RunProcessAsync(string fileName, String arg, String workingDir = null, COMStdOutHandler stdoutHandler = null)
            {
                if(_Disposing)
                {
                    // After CleanUp no new tool process is started.
                    return new Task<int>(() => 0);
                }

                var tcs = new TaskCompletionSource<int>();

                var process = new Process
                {
                    StartInfo = {
                            FileName = fileName,
                            Arguments = arg,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                    },
                    EnableRaisingEvents = true
                };

                // Forces the C locale so tool output parsed above stays in a fixed format. Set by
                // index, which also replaces a variable inherited from the environment.
                process.StartInfo.EnvironmentVariables["LANG"] = "C";
                process.StartInfo.EnvironmentVariables["LC_ALL"] = "C";

                if (workingDir != null)
                {
                    process.StartInfo.WorkingDirectory = workingDir;
                }

                if (stdoutHandler == null)
                {
                    stdoutHandler = defaultStdoutHandler;
                }
                if (stdoutHandler != null)
                {
                    // stdout and stderr feed the same handler, so parsers also see error lines.
                    // RunSynchronously on the captured scheduler runs the handler on that thread
                    // and blocks the reader thread until it finishes, so lines are handled one at
                    // a time and in order; exceptions from this are swallowed and reading
                    // continues.
                    process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                    {
                        try
                        {
                            var t = new Task(delegate { stdoutHandler(sender, e, fileName); });
                            t.RunSynchronously(mainTaskScheduler);
                        }
                        catch (Exception)
                        {

                        }
                    };
                    // Same marshalling as above, for stderr lines.
                    process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e)
                    {
                        try
                        {
                            var t = new Task(delegate { stdoutHandler(sender, e, fileName); });
                            t.RunSynchronously(mainTaskScheduler);

                        }
                        catch (Exception)
                        {

                        }
                    };
                }

                process.Exited += delegate (object sender, EventArgs args)
                {
                    try
                    {
                        // handle cleaned up process
                        var p = (Process)sender;
                        // While CleanUp enumerates the list under its lock, removal is skipped so
                        // this handler neither waits on that lock nor changes the list mid-loop.
                        if(!_Disposing)
                        {
                            lock (processList)
                            {
                                processList.Remove(p);
                            }
                        }
                        // WaitForExit without a timeout also waits until redirected output has
                        // been read to the end, so every output handler has run, and the values it
                        // captured are set, before the task completes.
                        p.WaitForExit();

                        tcs.SetResult(p.ExitCode);
                        p.Dispose();
                    }
                    catch (Exception)
                    {
                        // TrySetResult, because SetResult may already have succeeded before
                        // Dispose failed.
                        tcs.TrySetResult(-1);
                    }
                };

                try
                {
                    // The lock is held from the start, so that a tool that exits at once is
                    // removed by the Exited handler only after it was added.
                    lock (processList)
                    {
                        process.Start();
                        if (stdoutHandler != null)
                        {
                            process.BeginOutputReadLine();
                            process.BeginErrorReadLine();
                        }

                        processList.Add(process);
                    }
                }
                catch (Exception ex)
                {
                    // Reached when Start throws, for example when the executable is not found; the
                    // process never entered processList, so it is disposed here.
                    LogEvent("Error starting process " + fileName + ": " + ex.Message + "\n");
                    tcs.SetResult(-1);
                    process.Dispose();
                }

                return tcs.Task;
            }

            /// <summary>
            /// Sets the disposing flag first, then kills each tracked process while holding the
            /// lock; a process still running after 500 ms is not waited for further.
            /// </summary>
            public static void CleanUp()
            {
                _Disposing = true;
                lock (processList)
                {
                    foreach (Process p in processList)
                    {
                        // Kills the process, not its children, and waits at most 500 ms per process.
                        p.Kill();
                        p.WaitForExit(500);
                    }
                }
            }

        }
    }



    
}
