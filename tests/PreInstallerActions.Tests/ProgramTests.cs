/*
 * Runs PreInstallerActions' entry point in this process, through reflection, with the switches the
 * installer passes. It checks the exit code and what the program does: which processes it kills
 * and what it writes under the machine's Run key. The static constructor points the registry and
 * the 64-bit Program Files variable into a temporary folder before any test runs. Fake processes
 * are copies of /bin/sleep named as the program looks for them. The "Main" collection runs these
 * tests one after another because they share that registry and the environment.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PreInstallerActions;
using Xunit;

namespace PreInstallerActions.Tests
{
    /// <summary>
    /// Runs the program's own Main in this process, the way the installer starts it with one
    /// switch. Mono keeps the registry in files: the tests get their own folder for it.
    /// </summary>
    [Collection("Main")]
    public class ProgramTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The process id keeps the folders of separate test runs apart.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "PreInstallerActionsTests-" + Process.GetCurrentProcess().Id);

        static ProgramTests()
        {
            // Both variables are set in the static constructor, before any test touches the
            // registry or builds a path.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Root, "ProgramFiles"));
        }

        /// <summary>
        /// A copy of sleep, running under the name the program looks for.
        /// </summary>
        static Process StartFake(string processName)
        {
            Directory.CreateDirectory(Root);
            string exe = Path.Combine(Root, processName);
            // The copy is made once and reused by later tests that use the same name.
            if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
            // 600 s keeps the fake alive through the test; UseShellExecute false starts the file
            // directly.
            return Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
        }

        static int Main(params string[] args)
        {
            // args is wrapped in an object array so the string[] goes in as Main's single
            // parameter; the result is cast to int.
            return (int)typeof(ExitCode).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        static RegistryKey Run()
        {
            // The 64-bit view of HKLM is opened; CreateSubKey opens the Run key or creates it.
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return hklm.CreateSubKey(RunKey);
        }

        static string GalsatecExe
        {
            // The expected value is the path the program builds from ProgramW6432.
            get { return Path.Combine(Root, "ProgramFiles", "Example Vendor", "Galsatec", "Galsatec.exe"); }
        }

        [Fact]
        public void DoNothingSucceeds()
        {
            Assert.Equal(0, Main("-do-nothing"));
        }

        [Fact]
        public void UnknownArgumentSucceeds()
        {
            Assert.Equal(0, Main("-no-such-switch"));
        }

        [Fact]
        public void AllUsersStartupIsIgnored()
        {
            // The switch's value is ignored and the program exits with 0.
            Assert.Equal(0, Main("-all-users-startup=x"));
        }

        [Fact]
        public void ForceQuitWithoutGalsatecRunningSucceeds()
        {
            Assert.Equal(0, Main("-force-quit-galsatec-silent=true"));
        }

        [Fact]
        public void ForceQuitFalseWithGalsatecRunningAsksForRetry()
        {
            var fake = StartFake("Galsatec");
            try
            {
                Assert.Equal((int)ExitCode.Retry, Main("-force-quit-galsatec-silent=false"));
                // With false, a running Galsatec is left alive and the installer is asked to
                // retry.
                Assert.False(fake.HasExited);
            }
            finally
            {
                fake.Kill();
            }
        }

        [Fact]
        public void ForceQuitTrueKillsGalsatec()
        {
            var fake = StartFake("Galsatec");
            // "yes" counts as true here: the fake is killed and exits within 5 s.
            Assert.Equal(0, Main("-force-quit-galsatec-silent=yes"));
            Assert.True(fake.WaitForExit(5000));
        }

        [Fact]
        public void ForceQuitServiceKillsWelriNia()
        {
            var fake = StartFake("WelriNia");
            Assert.Equal(0, Main("-force-quit-service"));
            Assert.True(fake.WaitForExit(5000));
        }

        [Fact]
        public void PromptQuitWithoutGalsatecRunningSucceeds()
        {
            Assert.Equal(0, Main("-prompt-quit-galsatec"));
        }

        [Fact]
        public void StartupArgTrueSetsAndFalseDeletesTheRunValue()
        {
            // The legacy "Galsatec" value is seeded first.
            using (var run = Run()) run.SetValue("Galsatec", "legacy");

            Assert.Equal(0, Main("-startup-arg=true"));
            // True writes the "Galsatec.exe" value with the full executable path.
            using (var run = Run()) Assert.Equal(GalsatecExe, run.GetValue("Galsatec.exe"));

            Assert.Equal(0, Main("-startup-arg=false"));
            using (var run = Run()) Assert.Null(run.GetValue("Galsatec.exe"));
        }

        [Fact]
        public void StartupArgFalseDeletesTheLegacyRunValueToo()
        {
            using (var run = Run()) run.SetValue("Galsatec", "legacy");

            Assert.Equal(0, Main("-startup-arg=false"));
            // False also removes the legacy "Galsatec" value.
            using (var run = Run()) Assert.Null(run.GetValue("Galsatec"));
        }

        [Fact]
        public void BlankStartupArgRestoresOnlyWhenItExistedBefore()
        {
            using (var run = Run())
            {
                // The false argument keeps DeleteValue from throwing when the value is absent.
                run.DeleteValue("Galsatec.exe", false);
                run.SetValue("Galsatec", "legacy");
            }

            Assert.Equal(0, Main("-startup-arg="));
            // A blank switch without either -startup-exists flag writes nothing.
            using (var run = Run()) Assert.Null(run.GetValue("Galsatec.exe"));

            // -startup-exists=1 brings the entry back under the new name, and the legacy value is
            // removed.
            Assert.Equal(0, Main("-startup-arg=", "-startup-exists=1", "-startup-exists-new="));
            using (var run = Run())
            {
                Assert.Equal(GalsatecExe, run.GetValue("Galsatec.exe"));
                Assert.Null(run.GetValue("Galsatec"));
            }

            using (var run = Run()) run.DeleteValue("Galsatec.exe");
            // -startup-exists-new=1 brings the entry back as well.
            Assert.Equal(0, Main("-startup-arg=", "-startup-exists=", "-startup-exists-new=1"));
            using (var run = Run()) Assert.Equal(GalsatecExe, run.GetValue("Galsatec.exe"));
        }

        [Fact]
        public void StartupArgWithoutProgramFilesIsFatal()
        {
            // With ProgramW6432 empty the path can't be built and Main returns FatalError; finally
            // restores the variable for later tests.
            Environment.SetEnvironmentVariable("ProgramW6432", "");
            try
            {
                Assert.Equal((int)ExitCode.FatalError, Main("-startup-arg=true"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Root, "ProgramFiles"));
            }
        }
    }
}
