using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AppVolumes.Common.Logging
{
    /// <summary>
    /// Hashes only the identifying part of a single path: the IP or host of a UNC path, or the
    /// profile name under C:\Users. Other paths pass through unchanged.
    /// </summary>
    public class PathHashedSecureString
    {
        private string strHashedValue;

        /**
            Regular expression to identify and extract the first item following the "Users" part in a Windows
            file system path

            Root - The path begins with C:\.
            Start of Path - The path starts with C:\Users\.
            Capture First Item - The regular expression extracts the first part following the "Users" directory.
                It assumes that the first part is the username.
                If the path starts with a \, it removes the preceding \ from the captured value.
                If the path starts with C:\Users\Public, it will return the original path without any hashing operation
            The remaining part \OtherPath\AnotherPart could be any further structure, but it's not captured by the
                regex unless you're interested in those parts as well.
         */
        public PathHashedSecureString(string strPath)
        {
            // When PII logging is enabled the path is returned verbatim.
            if (GlobalLogSettings.bEnablePIILogging) {
                strHashedValue = strPath;
                return;
            }

            // Regular expression patterns for server addresses, host names and user profile paths
            string strIPv4Pattern = @"^\\\\(?:\\\\)?((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3})";
            // The match must run to the end of the path. For "\\srv\share\f.txt" group 1 is "srv".
            string strHostNamePattern = @"^\\\\(?:\\\\)?(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])(\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9]))*)(\\.*)?$";
            string strUserPathPattern = @"^C:\\(?:\\)?Users\\(?:\\)?([^\\]+)";

            if (Regex.IsMatch(strPath, strIPv4Pattern, RegexOptions.IgnoreCase))
            {
                // Use regex to match and extract the IPv4 address
                Match match = Regex.Match(strPath, strIPv4Pattern, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string strIPv4 = match.Groups[1].Value;
                    string strIPv4Hashed = new HashedSecureString(strIPv4).ToString();
                    // Replace is global, so every copy of the captured text in the path is hashed.
                    strHashedValue = strPath.Replace(strIPv4, strIPv4Hashed);

                    return;
                }
            }
            else if (Regex.IsMatch(strPath, strHostNamePattern, RegexOptions.IgnoreCase))
            {
                // Use regex to match and extract the host name
                Match match = Regex.Match(strPath, strHostNamePattern, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string strHostName = match.Groups[1].Value;
                    string strHostNameHashed = new HashedSecureString(strHostName).ToString();
                    // For example, "\\srv\srv-data" also hashes the "srv" inside "srv-data".
                    strHashedValue = strPath.Replace(strHostName, strHostNameHashed);

                    return;
                }
            }
            else if (Regex.IsMatch(strPath, strUserPathPattern, RegexOptions.IgnoreCase))
            {
                // Use regex to match and extract the part after "Users"
                Match match = Regex.Match(strPath, strUserPathPattern, RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    string strFirstItemAfterUsers = match.Groups[1].Value;

                    // The shared Public profile holds no user name and is kept as is.
                    if (strFirstItemAfterUsers.Equals("public", StringComparison.OrdinalIgnoreCase))
                    {
                        strHashedValue = strPath;
                    }
                    else
                    {
                        string strUsernameHashed = new HashedSecureString(strFirstItemAfterUsers).ToString();
                        strHashedValue = strPath.Replace(strFirstItemAfterUsers, strUsernameHashed);
                    }
                }
            }
            else
            {
                // Paths in no recognised form, such as "D:\Apps\x.msix", are kept unchanged.
                strHashedValue = strPath;
            }
        }

        public override string ToString()
        {
            return strHashedValue;
        }
    }
}
