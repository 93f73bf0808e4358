/*
 * Tests EnsureLocalSelfSignatureOrScheduleRelaunch. It returns false when it has signed the
 * executable and scheduled a relaunch, and true when the caller should run the command in this
 * process. Signing leaves the previous executable beside it with a .old suffix and stores the
 * certificate in the state directory. The relaunch gets the original arguments plus
 * --skip-self-sign. The relaunched process runs on its own, so the tests poll GetFastStatus
 * through WaitFor until its effect shows.
 */
using System;
using System.IO;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class SignatureTests
    {
        [Fact]
        public void AnUnsignedExecutableIsSignedAndRelaunchedWithTheSameCommand()
        {
            using (TestHost host = new TestHost())
            {
                Assert.False(host.Manager.EnsureLocalSelfSignatureOrScheduleRelaunch(new[] { "--set-language", "de" }));
                Assert.True(File.Exists(host.ExePath + ".old"));
                Assert.True(File.Exists(Path.Combine(host.App.Paths.StateDirectory, "local-code-signing.cer")));
                // The relaunched process, not this one, applies --set-language; the poll gives it
                // up to 30 seconds.
                TestHost.WaitFor(() => host.Manager.GetFastStatus().LanguageCode == "de", 30);
                Assert.Contains("[INFO] Relaunched the signed executable: --set-language de --skip-self-sign", host.Log);
            }
        }

        [Fact]
        public void AValidSignatureRunsAtOnceAndDropsTheOldFile()
        {
            using (TestHost host = new TestHost())
            {
                // The first call signs and relaunches; waiting for "pl" makes sure that process
                // has finished before the second call.
                host.Manager.EnsureLocalSelfSignatureOrScheduleRelaunch(new[] { "--set-language", "pl" });
                TestHost.WaitFor(() => host.Manager.GetFastStatus().LanguageCode == "pl", 30);

                // Once the executable is signed, the call returns true at once and removes the
                // .old copy left by the earlier signing.
                Assert.True(host.Manager.EnsureLocalSelfSignatureOrScheduleRelaunch(new[] { "--set-language", "de" }));
                Assert.False(File.Exists(host.ExePath + ".old"));
            }
        }

        [Fact]
        public void AFailureOnTheWayLetsTheCommandRunUnsigned()
        {
            using (TestHost host = new TestHost())
            {
                // With the host state variable cleared, the PowerShell step fails; the failure is
                // logged as a warning, the call returns true and no .old file is made.
                Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", string.Empty);
                Assert.True(host.Manager.EnsureLocalSelfSignatureOrScheduleRelaunch(new[] { "--enable" }));
                Assert.Contains("[WARNING] Local self-signature skipped: powershell.exe failed", host.Log);
                Assert.False(File.Exists(host.ExePath + ".old"));
            }
        }
    }
}
