/*
 * Holds process-wide log settings, read once from the svservice LogSettings key under HKLM when
 * the class is first used; a missing key keeps log level 1 and PII logging on.
 */
using Microsoft.Win32;
using System;

namespace AppVolumes.Common.Logging
{
    public static class GlobalLogSettings
    {
        const string strLogSettingsRegistryPath = "SYSTEM\\CurrentControlSet\\Services\\svservice\\Parameters\\LogSettings";

        public static int nLogLevel { get; private set; } = 1;              // Default value
        public static bool bEnablePIILogging { get; private set; } = true;  // Default value

        static GlobalLogSettings() 
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strLogSettingsRegistryPath))
            {
                if (key != null)
                {
                    nLogLevel = Convert.ToInt32(key.GetValue("LogLevel", 1));
                    // Only a value of exactly 1 keeps PII logging on; 0 or any other number makes
                    // the hashing classes hash.
                    bEnablePIILogging = Convert.ToInt32(key.GetValue("EnablePIILogging", 1)) == 1;
                }
            }
        }
    }
}
