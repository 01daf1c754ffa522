/*
 * When PII logging is off, scans an exception text for UNC prefixes holding an IPv4 address or a
 * host name, and for C:\Users\<name> paths, then swaps each captured address, host or user name
 * for its HashedSecureString form; when it is on, the text is kept as given. The three categories
 * are handled in that order on one running copy, while matches are always searched for in the
 * unchanged input.
 */
using System;
using System.Text.RegularExpressions;

namespace AppVolumes.Common.Logging
{
    public class ExceptionHashedSecureString
    {
        private string strHashedValue;

        public ExceptionHashedSecureString(string strException)
        {
            if (GlobalLogSettings.bEnablePIILogging) {
                strHashedValue = strException;
                return;
            }

            // Regular expression patterns for server addresses, host names and user profile paths
            string strIPv4Pattern = @"\\\\(?:\\\\)?((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3})";
            // The host pattern ends in $ without Multiline, so a host is only found in a UNC path
            // that runs to the end of the text, apart from one trailing newline.
            string strHostNamePattern = @"\\\\(?:\\\\)?(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])(\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9]))*)(\\.*)?$";
            string strUserPathPattern = @"C:\\(?:\\)?Users\\(?:\\)?([^\\]+)";

            // Every match of every category is hashed in turn
            strHashedValue = strException;

            if (Regex.IsMatch(strException, strIPv4Pattern))
            {
                // Use regex to match and extract the IPv4 addresses
                foreach (Match match in Regex.Matches(strException, strIPv4Pattern))
                {
                    string strIPv4 = match.Groups[1].Value;
                    string strIPv4Hashed = new HashedSecureString(strIPv4).ToString();
                    // Replace swaps every occurrence in the text, not only the matched one; a
                    // value that an earlier step has already hashed is no longer found, so that
                    // Replace changes nothing.
                    strHashedValue = strHashedValue.Replace(strIPv4, strIPv4Hashed);
                }
            }
            if (Regex.IsMatch(strException, strHostNamePattern))
            {
                // Use regex to match and extract the host names
                foreach (Match match in Regex.Matches(strException, strHostNamePattern))
                {
                    string strHostName = match.Groups[1].Value;
                    string strHostNameHashed = new HashedSecureString(strHostName).ToString();
                    strHashedValue = strHashedValue.Replace(strHostName, strHostNameHashed);
                }
            }
            if (Regex.IsMatch(strException, strUserPathPattern, RegexOptions.IgnoreCase))
            {
                foreach (Match match in Regex.Matches(strException, strUserPathPattern, RegexOptions.IgnoreCase))
                {
                    string strFirstItemAfterUsers = match.Groups[1].Value;

                    // A folder named public, in any case, is left readable, as in
                    // PathHashedSecureString.
                    if (strFirstItemAfterUsers.Equals("public", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    else
                    {
                        string strUsernameHashed = new HashedSecureString(strFirstItemAfterUsers).ToString();
                        strHashedValue = strHashedValue.Replace(strFirstItemAfterUsers, strUsernameHashed);
                    }
                }
            }
        }

        public override string ToString()
        {
            return strHashedValue;
        }
    }
}
