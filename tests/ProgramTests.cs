/*
 * Tests a copied CalnoRio.exe by launching it under mono in a child process, optionally wrapped in
 * faketime, against a fake cert/ folder and a private Mono registry. The constructor builds a
 * fresh app folder with live 2014 and 2021 certificates plus an already archived 2014 copy, clears
 * the registry key and sets java_server to "server". Each test then calls Run and checks the
 * outcome with AssertArchived or AssertUntouched.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CalnoRio.Tests
{
    // Runs a copy of the built CalnoRio.exe under mono, from its own folder with cert/, in another process.
    public class ProgramTests
    {
        private const string Key = "SOFTWARE\\Millennium-Teltaza";
        private const string NewCert = "pdd_virtasl_rmmg_rsr_rupar_puglia_it_08_07_2021.cer";
        /// <summary>
        /// Assigned per instance, and xUnit creates a new instance for each test, so no two tests
        /// share an app folder.
        /// </summary>
        private readonly string appDir = NewFolder();

        static ProgramTests()
        {
            // Mono reads it once, before the first registry call; the child inherits it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public ProgramTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalnoRio.exe"), Path.Combine(appDir, "CalnoRio.exe"));
            Directory.CreateDirectory(Cert("old"));
            File.WriteAllText(Cert("pdd_virtasl_rmmg_rsr_rupar_puglia_it_2014.cer"), "2014 put back");
            File.WriteAllText(Cert("pdd_virtasl_rmmg_rsr_rupar_puglia_it_2021.cer"), "2021");
            // Its content differs from the live 2014 file, so AssertArchived can see that
            // archiving replaced it.
            File.WriteAllText(Cert("old/pdd_virtasl_rmmg_rsr_rupar_puglia_it_2014.cer"), "2014 archived");
            // With false, a missing key raises no error, so the first test run also works.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            SetValue("java_server", "server");
        }

        [Fact]
        public void ArchivesOldCertificatesWritesNewOneAndBlanksJavaServer()
        {
            Run(null);
            AssertArchived();
        }

        [Fact]
        public void TouchesNothingBeforeCutoffUnlessFixDayMovesIt()
        {
            // Without fix_day, 13:00 on 27 October 2020 must leave everything as it is. With
            // fix_day set to 26, the same moment must trigger archiving.
            Run("2020-10-27 13:00:00");
            AssertUntouched();

            SetValue("fix_day", 26);
            Run("2020-10-27 13:00:00");
            AssertArchived();
        }

        [Fact]
        public void LogsBesideExeAndChangesNothingWhenFixDayIsNoDayOfOctober()
        {
            // 32 is no day of October, so the program must write a non-empty error log next to the
            // exe and change nothing.
            SetValue("fix_day", 32);
            Run(null);
            Assert.NotEmpty(File.ReadAllText(Path.Combine(appDir, "CalnoRio_errori.txt")));
            AssertUntouched();
        }

        private void AssertUntouched()
        {
            Assert.Equal("2014 put back", File.ReadAllText(Cert("pdd_virtasl_rmmg_rsr_rupar_puglia_it_2014.cer")));
            Assert.Equal("2021", File.ReadAllText(Cert("pdd_virtasl_rmmg_rsr_rupar_puglia_it_2021.cer")));
            Assert.Equal("2014 archived", File.ReadAllText(Cert("old/pdd_virtasl_rmmg_rsr_rupar_puglia_it_2014.cer")));
            Assert.False(File.Exists(Cert(NewCert)));
            Assert.Equal("server", JavaServer());
        }

        private void AssertArchived()
        {
            Assert.Equal("2014 put back", File.ReadAllText(Cert("old/pdd_virtasl_rmmg_rsr_rupar_puglia_it_2014.cer")));
            Assert.Equal("2021", File.ReadAllText(Cert("old/pdd_virtasl_rmmg_rsr_rupar_puglia_it_2021.cer")));
            // GetFiles does not descend into old/, so this means only the new certificate remains
            // directly in cert/.
            Assert.Single(Directory.GetFiles(Cert("")));
            // Climbs four levels from the test output folder to the source Resources folder, so
            // the written certificate must match the shipped one byte for byte.
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/Resources", NewCert);
            Assert.Equal(File.ReadAllBytes(shipped), File.ReadAllBytes(Cert(NewCert)));
            // The value must be blanked to an empty string, not deleted.
            Assert.Equal("", JavaServer());
        }

        private void Run(string fakeTime)
        {
            string exe = "\"" + Path.Combine(appDir, "CalnoRio.exe") + "\"";
            ProcessStartInfo start = fakeTime == null
                ? new ProcessStartInfo("mono", exe)
                : new ProcessStartInfo("faketime", "\"" + fakeTime + "\" mono " + exe);
            start.UseShellExecute = false;
            // A fresh empty working directory means the program cannot find cert/ or place its log
            // through relative paths.
            start.WorkingDirectory = NewFolder();
            using (Process process = Process.Start(start))
            {
                // Waits up to 60 seconds, so a hung program fails the test instead of blocking it.
                Assert.True(process.WaitForExit(60000));
            }
        }

        // Under Mono a key is written when closed, and read anew when opened after that.
        private static void SetValue(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue(name, value);
            }
        }

        private static object JavaServer()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
            {
                return key.GetValue("java_server");
            }
        }

        private string Cert(string name)
        {
            // Cert("") yields the cert folder itself.
            return Path.Combine(appDir, "cert", name);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }
    }
}
