/*
 * Archives older certificate files and installs a replacement, but only once the current time
 * reaches a cutoff whose day can come from the registry. Old certificates move from the cert
 * folder into cert/old, the new one is written from embedded resources if it is absent, and then a
 * registry string value is blanked. Any exception stops the remaining steps and appends its
 * message to a log file beside the executable.
 */
using Microsoft.Win32;
using MelteRo.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CalnoRio
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                //Read day from registry
                RegistryKey registryKey = Registry.LocalMachine;
                // The key is opened read-only, so if the subkey or value is missing, the cutoff
                // day stays at 27.
                RegistryKey registryKeySoftware = registryKey.OpenSubKey("SOFTWARE\\Millennium-Teltaza", false);
                int fix_day = 27;
                if (registryKeySoftware != null)
                {
                    if (registryKeySoftware.GetValue("fix_day") != null)
                    {
                        // A value of 32, for example, makes the DateTime constructor below throw;
                        // the catch block then logs it.
                        fix_day = Convert.ToInt32(registryKeySoftware.GetValue("fix_day"));
                    }
                    registryKeySoftware.Close();
                }
                DateTime dateFix = new DateTime(2020, 10, fix_day, 14, 0, 0);

                int result = DateTime.Compare(DateTime.Now, dateFix);
                // Before the cutoff the program exits with no changes, so it can run repeatedly
                // until the cutoff passes.
                if (result < 0)
                    return;

                List<string> listYears = new List<string> { "2014", "2017", "2020", "2021" };
                foreach (string year in listYears)
                {
                    if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + @"/cert", "pdd_virtasl_rmmg_rsr_rupar_puglia_it_" + year + ".cer")))
                    {
                        string srcPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + @"/cert", "pdd_virtasl_rmmg_rsr_rupar_puglia_it_" + year + ".cer");
                        if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/cert/old"))
                            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/cert/old");
                        string dstPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + @"/cert/old", "pdd_virtasl_rmmg_rsr_rupar_puglia_it_" + year + ".cer");
                        // Deleting any earlier archived copy first lets File.Move succeed, because
                        // Move fails when the destination exists.
                        File.Delete(dstPath);
                        File.Move(srcPath, dstPath);
                    }
                }

                // An existing new certificate is never overwritten.
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + @"/cert", "pdd_virtasl_rmmg_rsr_rupar_puglia_it_08_07_2021.cer")))
                {
                    //Estrai il nuovo certificato
                    File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + @"/cert", "pdd_virtasl_rmmg_rsr_rupar_puglia_it_08_07_2021.cer"), Resources.pdd_virtasl_rmmg_rsr_rupar_puglia_it_08_07_2021);
                }

                CleanRegistryKey();
            }
            catch(Exception ex)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalnoRio_errori.txt"), ex.Message + Environment.NewLine);
            }
            
        }

        private static void CleanRegistryKey()
        {
            // The registry value is cleared only once the new certificate file is in place.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory + @"/cert", "pdd_virtasl_rmmg_rsr_rupar_puglia_it_08_07_2021.cer")))
            {
                RegistryKey registryKey = Registry.LocalMachine;
                RegistryKey registryKeySoftware = registryKey.OpenSubKey("SOFTWARE\\Millennium-Teltaza", true);
                if (registryKeySoftware != null)
                {
                    // The value is set to an empty string rather than deleted.
                    registryKeySoftware.SetValue("java_server", "", RegistryValueKind.String);
                    registryKeySoftware.Close();
                }
            }
        }
    }
}
