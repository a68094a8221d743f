using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class ProgramTests
    {
        private const string DeviceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\Flip Service";

        /// <summary>
        /// Runs Installer.exe under Mono in its own folder, with the stand-ins of stubs/ beside it but the missing one, as the README does
        /// </summary>
        private static string RunInstaller(string args, string missing, out int exitCode)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string stubs = Path.GetFullPath(Path.Combine(folder, "../../../../../stubs"));
            ProcessStartInfo startInfo = new ProcessStartInfo("sh", "-c \"cp '" + stubs + "'/* . && rm -f " + missing + " && mono Installer.exe " + args + "\"");
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(startInfo))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        [Fact]
        public void InstallReservesTheUrlAndRegistersTheService()
        {
            int exitCode;
            string output = RunInstaller("", "", out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Matches(@"netsh\.exe http add urlacl url=http://\+:80/FilpWifiPowerManager\.svc user=\\?Everyone", output);
            Assert.Contains("ServiceRegister.exe install", output);
        }

        [Fact]
        public void UninstallRestoresAndGivesTheDevicesBack()
        {
            StaticTools.Tools.SetTouchPad(false, new bool[] { false });
            StaticTools.Tools.SetLightKeyboardWithEvent(false);
            StaticTools.Tools.SetGSensor(true);
            // Mono keeps a process's registry writes in memory for a while: write them out before the installer runs
            using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\Flip Service", true))
            {
                deviceKey.Flush();
            }

            int exitCode;
            string output = RunInstaller("u", "", out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("ReStoreWifiPower.exe", output);
            Assert.Contains("RestorePTP.exe", output);
            Assert.Contains("ServiceRegister.exe uninstall", output);
            Assert.Contains("ServiceRegister uninstall finish", output);
            Assert.Equal(1, Registry.GetValue(DeviceKey, "TouchPad", null));
            Assert.Equal(1, Registry.GetValue(DeviceKey, "LightKeyboard", null));
            Assert.Equal(0, Registry.GetValue(DeviceKey, "GSensor", null));
        }

        [Fact]
        public void UninstallGoesOnWhenAHelperIsMissing()
        {
            int exitCode;
            string output = RunInstaller("u", "RestorePTP.exe", out exitCode);

            Assert.Contains("ServiceRegister.exe uninstall", output);
            Assert.Contains("ServiceRegister uninstall finish", output);
        }

        [Fact]
        public void SetAutoRunReadsTheTaskXmlFromTheInstallerFolder()
        {
            string message = null;

            Assert.False(Program.SetAutoRun("CheckFlipService.exe", "Missing.xml", "TargetPath", "CheckFlipService", ref message));
            Assert.Contains("Missing.xml not exist!!", message);

            // The task XML ships beside the installer, whatever folder it is started from
            message = null;
            string workingDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                Program.SetAutoRun("CheckFlipService.exe", "CheckFlipService.xml", "TargetPath", "CheckFlipService", ref message);
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
            Assert.DoesNotContain("not exist!!", message);
        }

        [Fact]
        public void SetTouchPadSignalsTheServiceOnlyWhenAsked()
        {
            using (EventWaitHandle serviceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\BRIVERIA Flip Service"))
            {
                StaticTools.Tools.SetTouchPad(true, new bool[] { false });
                Assert.False(serviceEvent.WaitOne(0));

                StaticTools.Tools.SetTouchPad(true, new bool[] { true });
                Assert.True(serviceEvent.WaitOne(0));
            }
        }
    }
}
