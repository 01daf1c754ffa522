/*
 * Reads the log level and PII logging switch once, from the LogSettings key under HKLM, on first
 * use of the class. Without the key, level 1 and PII logging on are kept; EnablePIILogging enables
 * it only when it equals 1.
 */
using System;
using Microsoft.Win32;

namespace AppVolumes.Common.Logging
{
    public static class GlobalLogSettings
    {
        private const string strLogSettingsRegistryPath = @"SYSTEM\CurrentControlSet\Services\svservice\Parameters\LogSettings";

        public static int nLogLevel {  get; private set; }
        public static bool bEnablePIILogging { get; private set; }

        static GlobalLogSettings()
        {
            nLogLevel = 1;
            bEnablePIILogging = true;

            using (var key = Registry.LocalMachine.OpenSubKey(strLogSettingsRegistryPath))
            {
                if (key != null)
                {
                    nLogLevel = Convert.ToInt32(key.GetValue("LogLevel", 1));
                    bEnablePIILogging = Convert.ToInt32(key.GetValue("EnablePIILogging", 1)) == 1;
                }
            }
        }
    }
}
