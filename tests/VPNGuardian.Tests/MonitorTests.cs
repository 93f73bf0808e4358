using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace SurfsharkGuardianNative.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void SetupInstallsTheServiceAndTheTaskAndEnables()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.SetupGuardian();

                Dictionary<string, object> service = host.Service("SurfsharkGuardianMonitor");
                Assert.Equal("\"" + host.ExePath + "\" --service", service["binPath"]);
                Assert.Equal("auto", service["startType"]);
                Assert.Equal("RUNNING", service["state"]);
                Assert.Contains("mono-service", System.IO.File.ReadAllText("/proc/" + service["pid"] + "/cmdline"));
                Assert.Equal("\"" + host.ExePath + "\" --gui-startup", host.Items("tasks")[0]["TaskToRun"]);
                TestHost.WaitFor(() => host.Log.Contains("Monitor started (boot enforce)."), 20);

                GuardianStatus status = host.Manager.GetStatus();
                Assert.True(status.ProtectionEnabled && status.SetupCompleted);
                Assert.True(status.MonitorTaskPresent == true && status.GuiTaskPresent == true && status.MonitorHealthy == true);
            }
        }

        [Fact]
        public void UninstallRemovesServiceAndTaskAndLeavesTheFirewallAsBeforeSetup()
        {
            using (TestHost host = new TestHost())
            {
                string[] before = host.Outbound();
                host.Manager.SetupGuardian();
                host.Manager.UninstallGuardian();

                Assert.Null(host.Service("SurfsharkGuardianMonitor"));
                Assert.Empty(host.Items("tasks"));
                Assert.Equal(before, host.Outbound());
                Assert.Empty(host.Rules());
                GuardianStatus status = host.Manager.GetStatus();
                Assert.False(status.SetupCompleted);
                Assert.False(status.MonitorTaskPresent);
            }
        }

        [Fact]
        public void TheServiceStartsWithProtectionAndStopsWithIt()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                Assert.Equal("RUNNING", host.Service("SurfsharkGuardianMonitor")["state"]);
                TestHost.WaitFor(() => host.Log.Contains("Protection enabled by the monitor"), 20);

                host.Manager.DisableProtection();
                Assert.Equal("STOPPED", host.Service("SurfsharkGuardianMonitor")["state"]);
                Assert.Contains("Monitor stopped.", host.Log);
                Assert.True(host.Manager.GetStatus().MonitorHealthy);
            }
        }

        [Fact]
        public void TheLoopPutsMissingRulesBackAndEndsWhenAskedTo()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                host.Tool("sc.exe", "stop SurfsharkGuardianMonitor");
                bool stop = false;
                Thread loop = new Thread(() => host.Manager.StartMonitorLoop(false, () => stop));
                loop.Start();
                TestHost.WaitFor(() => host.Log.Contains("Monitor: Surfshark tunnel not connected."), 20);

                host.Tool("powershell.exe", "-Command \"Remove-NetFirewallRule -Group 'VPN Guardian'\"");
                TestHost.WaitFor(() => host.Rules().ContainsKey("VPNGuardian-AllowVpnInterfaces"), 20);
                Assert.Contains("[WARNING] Monitor: firewall rules missing", host.Log);

                stop = true;
                Assert.True(loop.Join(5000));
                Assert.EndsWith("[INFO] Monitor stopped." + System.Environment.NewLine, host.Log);
            }
        }

        [Fact]
        public void StartTypeIsAutoWhileProtectionOrAutoEnableIsOn()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.SetupGuardian();
                host.Manager.SetOption("AutoEnableOnStartup", false);
                Assert.Equal("auto", host.Service("SurfsharkGuardianMonitor")["startType"]);
                host.Manager.DisableProtection();
                Assert.Equal("demand", host.Service("SurfsharkGuardianMonitor")["startType"]);
                host.Manager.SetOption("AutoEnableOnStartup", true);
                Assert.Equal("auto", host.Service("SurfsharkGuardianMonitor")["startType"]);
            }
        }

        [Fact]
        public void BootEnforceEnablesFirstWithoutStartingTheServiceAgain()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.SetupGuardian();
                host.Manager.DisableProtection();
                host.Manager.StartMonitorLoop(true, () => true);

                Assert.True(host.Manager.GetFastStatus().ProtectionEnabled);
                Assert.Equal("STOPPED", host.Service("SurfsharkGuardianMonitor")["state"]);
                Assert.Equal(new[] { "Block", "Block", "Block" }, host.Outbound());
            }
        }

        [Fact]
        public void TheFirstWindowStartRunsSetup()
        {
            using (TestHost host = new TestHost())
            {
                GuardianStatus status = host.Manager.InitializeForGui();
                Assert.True(status.SetupCompleted);
                Assert.True(status.MonitorTaskPresent);
                host.Manager.HandleGuiExit();
                Assert.Contains("Window closed", host.Log);
            }
        }

        [Fact]
        public void AnExitRefusedWhileAnActionRunsKeepsTheWindowRefreshing()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // The display ends by itself 5 s after its last client, this process, is gone.
                Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate 5") { UseShellExecute = false, RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            }

            using (TestHost host = new TestHost())
            using (MainForm form = new MainForm(host.App, false))
            using (Timer answer = new Timer { Interval = 300 })
            {
                // The refresh runs as after the first load, an exit-blocking action holds the slot,
                // and the refusal's message box is answered by the answer timer.
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                Timer refresh = (Timer)typeof(MainForm).GetField("refreshTimer", flags).GetValue(form);
                refresh.Start();
                Assert.True((bool)typeof(MainForm).GetMethod("TryEnterBusy", flags).Invoke(form, new object[] { true }));
                answer.Tick += (sender, args) =>
                {
                    foreach (Form messageBox in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray())
                    {
                        messageBox.Close();
                    }
                };
                answer.Start();

                typeof(MainForm).GetMethod("RequestExitFromTray", flags).Invoke(form, null);
                Assert.True(refresh.Enabled);
            }
        }
    }
}
