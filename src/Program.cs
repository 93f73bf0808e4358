/*
 * Entry point that picks one run mode from the command-line flags and dispatches it to a
 * GuardianManager built through GuardianApplication. Flags are tested in a fixed order and the
 * first match wins. --service hands control to the Windows service host, and --monitor runs the
 * monitor loop in this process. Most configuration commands first relaunch elevated and pass a
 * local signature check, while three status commands print to the console straight away. With no
 * recognised flag the WinForms main window runs as a single instance, and any exception that
 * escapes a mode is logged through the manager and sets exit code 1.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SurfsharkGuardianNative
{
    static class Program
    {
        /// <summary>
        /// Held in a static field so the named mutex handle stays alive for as long as the GUI
        /// process runs.
        /// </summary>
        private static Mutex guiMutex;

        [STAThread]
        static void Main(string[] args)
        {
            // MainModule can be null, in which case the WinForms executable path is used instead.
            // Under Mono (mono, mono-service) MainModule is the runtime, not this program's file,
            // so the assembly's own location is taken then.
            var exePath = Process.GetCurrentProcess().MainModule == null
                ? Application.ExecutablePath
                : Process.GetCurrentProcess().MainModule.FileName;
            // Only the file names are compared, case-insensitively, so the executable path is
            // replaced only when the host process file differs from this assembly's file.
            if (!string.Equals(System.IO.Path.GetFileName(exePath), System.IO.Path.GetFileName(typeof(Program).Assembly.Location), StringComparison.OrdinalIgnoreCase))
            {
                exePath = typeof(Program).Assembly.Location;
            }
            // Built before the try block so that the catch can log through app.Manager, which
            // means an exception thrown by this constructor is not handled below.
            var app = new GuardianApplication(exePath);

            try
            {
                // Checked first and without elevation or signing; ServiceBase.Run blocks until the
                // service host stops the service.
                if (HasArg(args, "--service"))
                {
                    ServiceBase.Run(new GuardianWindowsService(app));
                    return;
                }

                if (HasArg(args, "--monitor"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    TrySetHighPriority();
                    // Passes null where the service passes its stop check, and enables boot
                    // enforcement only when --boot-enforce is also given.
                    app.Manager.StartMonitorLoop(HasArg(args, "--boot-enforce"), null);
                    return;
                }

                if (HasArg(args, "--setup"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    // Every configuration command follows the same order: elevate, then pass the
                    // signature check, and only then act; a false result ends the process without
                    // running the command.
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.SetupGuardian();
                    return;
                }

                if (HasArg(args, "--enable"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.EnableProtection();
                    return;
                }

                if (HasArg(args, "--disable"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.DisableProtection();
                    return;
                }

                if (HasArg(args, "--repair"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.RepairProtection();
                    return;
                }

                if (HasArg(args, "--restore-internet"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.RestoreInternetEmergency();
                    return;
                }

                if (HasArg(args, "--diagnostic-report"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    // When --path is missing or is the last token, GetArgValue returns an empty
                    // string and that is what the manager receives.
                    Console.WriteLine(app.Manager.GenerateDiagnosticReport(GetArgValue(args, "--path")));
                    return;
                }

                if (HasArg(args, "--export-settings"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    Console.WriteLine(app.Manager.ExportSettings(GetArgValue(args, "--path")));
                    return;
                }

                if (HasArg(args, "--import-settings"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.ImportSettings(GetArgValue(args, "--path"));
                    return;
                }

                if (HasArg(args, "--uninstall"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.UninstallGuardian();
                    return;
                }

                if (HasArg(args, "--set-option"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    // For example, "--set-option x --value yes" calls SetOption("x", true), and a
                    // missing --value gives false.
                    app.Manager.SetOption(GetArgValue(args, "--set-option"), ParseBoolean(GetArgValue(args, "--value")));
                    return;
                }

                if (HasArg(args, "--set-vpn-provider"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.SetVpnProvider(GetArgValue(args, "--set-vpn-provider"));
                    return;
                }

                if (HasArg(args, "--set-language"))
                {
                    RelaunchAsAdminIfNeeded(args);
                    if (!EnsureLocalSignatureIfNeeded(app, args))
                    {
                        return;
                    }
                    app.Manager.SetLanguage(GetArgValue(args, "--set-language"));
                    return;
                }

                // These three commands run with the caller's current rights, skipping both
                // elevation and the signature check.
                if (HasArg(args, "--diagnose-internet"))
                {
                    Console.WriteLine(app.Manager.DiagnoseInternetProblem());
                    return;
                }

                if (HasArg(args, "--status-json"))
                {
                    var serializer = new JavaScriptSerializer();
                    // The limit is raised because JavaScriptSerializer throws when output exceeds
                    // its default MaxJsonLength.
                    serializer.MaxJsonLength = int.MaxValue;
                    Console.WriteLine(serializer.Serialize(app.Manager.GetStatus()));
                    return;
                }

                if (HasArg(args, "--fast-status-json"))
                {
                    var serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = int.MaxValue;
                    Console.WriteLine(serializer.Serialize(app.Manager.GetFastStatus()));
                    return;
                }

                // Default GUI path, taken when no mode flag matched, which includes a launch with
                // no arguments at all.
                RelaunchAsAdminIfNeeded(args);
                if (!EnsureLocalSignatureIfNeeded(app, args))
                {
                    return;
                }
                TrySetHighPriority();
                // Runs after elevation, so the non-elevated parent has already exited in
                // RelaunchAsAdminIfNeeded and never holds the mutex that the elevated child needs.
                EnsureSingleGuiInstance();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(app, HasArg(args, "--gui-startup")));
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so they cannot replace the original error or skip
                // the exit code below.
                try
                {
                    app.Manager.WriteLog("ERROR", ex.Message);
                }
                catch
                {
                }
                Environment.ExitCode = 1;
                // A message box appears only for GUI-style launches; every other mode reports on
                // standard error, and failures to write there are ignored.
                if (ShouldShowFatalMessageBox(args))
                {
                    MessageBox.Show(ex.Message, "VPN Guardian", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    try
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void EnsureSingleGuiInstance()
        {
            bool createdNew;
            // The mutex is requested as initially owned; createdNew is false when another process
            // already created this named mutex, and this instance then exits with code 0.
            guiMutex = new Mutex(true, "SurfsharkGuardianNativeGui", out createdNew);
            if (!createdNew)
            {
                Environment.Exit(0);
            }
        }

        private static bool HasArg(string[] args, string name)
        {
            // Matches whole tokens only, ignoring case: "--PATH" matches "--path", but "--path=x"
            // does not.
            return args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool ShouldShowFatalMessageBox(string[] args)
        {
            // True for a bare launch or for --gui-startup, the two cases that end in the GUI.
            return args == null || args.Length == 0 || HasArg(args, "--gui-startup");
        }

        private static bool EnsureLocalSignatureIfNeeded(GuardianApplication app, string[] args)
        {
            if (HasArg(args, "--skip-self-sign"))
            {
                return true;
            }
            return app.Manager.EnsureLocalSelfSignatureOrScheduleRelaunch(args);
        }

        private static string GetArgValue(string[] args, string name)
        {
            // Stops one short of the end so args[i + 1] always exists; a flag given as the last
            // token therefore yields an empty string.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return string.Empty;
        }

        private static bool ParseBoolean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            // Example: " Yes " trims and lowercases to "yes" and gives true, while "on", "0" or
            // any other text gives false.
            switch (value.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                    return true;
                default:
                    return false;
            }
        }

        internal static void TrySetHighPriority()
        {
            try
            {
                // Any failure to raise the priority is ignored, so the caller continues at normal
                // priority.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            }
            catch
            {
            }
        }

        private static void RelaunchAsAdminIfNeeded(string[] args)
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Already elevated, so the current process continues with the requested mode.
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return;
            }

            // The runas verb needs UseShellExecute set to true to show the elevation prompt; each
            // argument is re-quoted so the child sees the same tokens.
            var startInfo = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = string.Join(" ", args.Select(QuoteArgument).ToArray()),
                UseShellExecute = true,
                Verb = "runas"
            };
            Process.Start(startInfo);
            // The non-elevated instance always ends here with code 0, and an exception from
            // Process.Start, such as a declined prompt, reaches Main's catch instead.
            Environment.Exit(0);
        }

        /// <summary>
        /// Rebuilds one command-line token for the elevated relaunch. Empty input becomes "" so
        /// positional values after a flag keep their slot. Tokens with spaces or quotes are wrapped
        /// and inner quotes escaped, e.g. a b"c becomes "a b\"c"; backslashes before a quote or the
        /// closing quote are doubled, so a b\ becomes "a b\\".
        /// </summary>
        internal static string QuoteArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return "\"\"";
            }
            if (arg.IndexOf(' ') < 0 && arg.IndexOf('"') < 0)
            {
                return arg;
            }
            // Each run of backslashes before a quote is doubled and the quote escaped, so x\"y
            // becomes x\\\"y before the token is wrapped.
            string escaped = Regex.Replace(arg, @"(\\*)""", "$1$1\\\"");
            return "\"" + Regex.Replace(escaped, @"(\\+)\z", "$1$1") + "\"";
        }
    }

    /// <summary>
    /// Holds the paths object, one serializer with the raised length limit, and a manager that
    /// shares both, so every mode works from the same instances.
    /// </summary>
    internal sealed class GuardianApplication
    {
        public GuardianApplication(string executablePath)
        {
            Paths = new GuardianPaths(executablePath);
            Serializer = new JavaScriptSerializer();
            Serializer.MaxJsonLength = int.MaxValue;
            Manager = new GuardianManager(Paths, Serializer);
        }

        public GuardianPaths Paths { get; private set; }
        public JavaScriptSerializer Serializer { get; private set; }
        public GuardianManager Manager { get; private set; }
    }

    /// <summary>
    /// Runs the monitor loop on a worker thread so that OnStart returns promptly to the service
    /// host.
    /// </summary>
    internal sealed class GuardianWindowsService : ServiceBase
    {
        private readonly GuardianApplication app;
        private Thread workerThread;
        /// <summary>
        /// Volatile because the worker thread reads it through the stop check while the service
        /// thread writes it in OnStop.
        /// </summary>
        private volatile bool stopRequested;

        public GuardianWindowsService(GuardianApplication application)
        {
            app = application;
            this.ServiceName = "SurfsharkGuardianMonitor";
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // Reset on every start so a service that was stopped and then started again does not
            // exit its loop at once.
            stopRequested = false;
            workerThread = new Thread(delegate()
            {
                try
                {
                    ShellHelper.TrySetHighPriority();
                    // The service always enables boot enforcement and passes a lambda that reads
                    // stopRequested on each call.
                    app.Manager.StartMonitorLoop(true, () => stopRequested);
                }
                catch (Exception ex)
                {
                    try
                    {
                        app.Manager.WriteLog("ERROR", "Monitor service: " + ex.Message);
                    }
                    catch
                    {
                    }
                }
            });
            // Background so that, if the loop outlives OnStop, the thread does not keep the
            // process alive.
            workerThread.IsBackground = true;
            workerThread.Name = "SurfsharkGuardianMonitorService";
            workerThread.Start();
        }

        protected override void OnStop()
        {
            stopRequested = true;
            if (workerThread != null && workerThread.IsAlive)
            {
                // Waits at most 6000 ms for the loop to return, then lets OnStop finish
                // regardless.
                workerThread.Join(6000);
            }
        }

        protected override void OnShutdown()
        {
            // Shutdown uses the same stop path as a normal stop before the base handling runs.
            OnStop();
            base.OnShutdown();
        }
    }
}
