/*
 * Builds a loggable form of a file path, hashing only its identifying part with HashedSecureString
 * when PII logging is off. Three patterns are tried in order: a UNC path starting with an IPv4
 * address, a UNC path starting with a host name, and a C:\Users\<name> profile path. The first
 * pattern that matches decides which captured text is hashed. A path matching none of them, or a
 * Public profile, is kept as is.
 */
using System;
using System.Text.RegularExpressions;
using AppVolumes.Common.Logging;

namespace AppVolumes.Common.Logging
{
    public class PathHashedSecureString
    {
        private string strHashedValue;

        public PathHashedSecureString(string strPath)
        {
            if(GlobalLogSettings.bEnablePIILogging)
            {
                strHashedValue = strPath;
                return;
            }

            // Regex to match valid IPv4 address
            string IPv4_Match = @"^\\\\(?:\\\\)?((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3})";
            // Regex to match valid server-name
            string serverHostname_Match = @"^\\\\(?:\\\\)?(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])(\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9]))*)(\\.*)?$";
            // Regex to match a C:\Users\... path
            string userPath_Match = @"^C:\\(?:\\)?Users\\(?:\\)?([^\\]+)";


            if (Regex.IsMatch(strPath, IPv4_Match, RegexOptions.IgnoreCase))
            {
                Match match = Regex.Match(strPath, IPv4_Match, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string strIPv4 = match.Groups[1].Value;
                    string strHashedValue = new HashedSecureString(strIPv4).ToString();
                    this.strHashedValue = strPath.Replace(strIPv4, strHashedValue);
                }
            }
            else if (Regex.IsMatch(strPath, serverHostname_Match, RegexOptions.IgnoreCase))
            {
                Match match = Regex.Match(strPath, serverHostname_Match, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string strServerName = match.Groups[1].Value;
                    string strHashedValue = new HashedSecureString(strServerName).ToString();
                    // Replace swaps every occurrence of the captured text in the path. For
                    // example, \\srv\srv-data with srv captured becomes \\H\H-data, where H is the
                    // hash.
                    this.strHashedValue = strPath.Replace(strServerName, strHashedValue);
                }
            }
            else if (Regex.IsMatch(strPath, userPath_Match, RegexOptions.IgnoreCase))
            {
                // Group 1 holds the profile folder name, the first segment after Users, so
                // C:\Users\x\Documents gives x.
                Match match = Regex.Match(strPath, userPath_Match, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string strUserName = match.Groups[1].Value;
                    // if the username is a system account, then we don't need to obfuscate it
                    if (strUserName.Equals("public", StringComparison.OrdinalIgnoreCase))
                    {
                        this.strHashedValue = strPath;
                        return;
                    }

                    string strHashedValue = new HashedSecureString(strUserName).ToString();
                    this.strHashedValue = strPath.Replace(strUserName, strHashedValue);
                }
            }
            else
            {
                // No pattern matched, so the path is kept unchanged.
                this.strHashedValue = strPath;
            }
        }

        public override string ToString()
        {
            return strHashedValue;
        }
    }
}
