/*
 * Masks host and user details in log text. AvSpecHashedSecureString swaps JSON "path" values and
 * quoted "paths" array entries for their PathHashedSecureString form. ExceptionHashedSecureString
 * swaps UNC IP hosts, UNC DNS hosts and C:\Users folder names in exception text for their
 * HashedSecureString form. Both build the result once in the constructor and return it from
 * ToString, and both keep the text unchanged when GlobalLogSettings.bEnablePIILogging is set.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace AppVolumes.Common.Logging
{
    public class AvSpecHashedSecureString
    {
        private string strHashedValue;

        public AvSpecHashedSecureString(string strJson)
        {
            if (GlobalLogSettings.bEnablePIILogging)
            {
                strHashedValue = strJson;
                return;
            }
            //    "path"      : "\\\\fileShare.com\\share\\apps\\env\\test\\test.txt",
            string PATTERN_AV_SPEC_PATH = @"""path""[\s]*:[\s]*""([^""]*)""";

            // Matches a paths key that follows a quote or whitespace and captures the raw text
            // inside its brackets; for example, "paths": ["a", "b"] captures "a", "b".
            string PATTERN_AV_SPEC_PATHS = @"[""\s]paths[""\s]*:\s*\[([^\]]*)\]";

            Regex regexPath = new Regex(PATTERN_AV_SPEC_PATH, RegexOptions.IgnoreCase);

            Regex regexPaths = new Regex(PATTERN_AV_SPEC_PATHS, RegexOptions.IgnoreCase);

            StringBuilder strPiiLogSafe = new StringBuilder(strJson);

            // Matching always runs on the untouched strJson, so replacements already made in the
            // builder do not change what later loops find.
            MatchCollection matchCollPath = regexPath.Matches(strJson);

            foreach (Match match in matchCollPath)
            {
                string strPath = match.Groups[1].Value;
                // Empty values are skipped because StringBuilder.Replace throws on an empty search
                // string.
                if (strPath.Length == 0)
                {
                    continue;
                }
                string strHashedPath = new PathHashedSecureString(strPath).ToString();
                // Replace swaps every occurrence of this value in the whole text, not only the
                // matched span.
                strPiiLogSafe.Replace(strPath, strHashedPath);
            }

            MatchCollection matchCollPaths = regexPaths.Matches(strJson);

            foreach (Match match in matchCollPaths)
            {
                string strPaths = match.Groups[1].Value;
                // Lazy quotes pull out each item separately, so "a", "b" yields a and b rather
                // than one span.
                Regex regexIndividualPath = new Regex("\"(.*?)\"");
                MatchCollection matchCollIndividualPath = regexIndividualPath.Matches(strPaths);
                foreach (Match subMatch in matchCollIndividualPath)
                {
                    string strPath = subMatch.Groups[1].Value;
                    if (strPath.Length == 0)
                    {
                        continue;
                    }
                    string strHashedPath = new PathHashedSecureString(strPath).ToString();
                    strPiiLogSafe.Replace(subMatch.Groups[1].Value, strHashedPath);
                }
            }
            strHashedValue = strPiiLogSafe.ToString();
        }

        public override string ToString()
        {
            return strHashedValue;
        }
    }

    public class ExceptionHashedSecureString
    {
        private string strHashedValue;

        public ExceptionHashedSecureString(string strException)
        {
            if (GlobalLogSettings.bEnablePIILogging)
            {
                strHashedValue = strException;
                return;
            }
            string PATTERN_IP = @"\\\\(?:\\\\)?((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3})";
            // The $ anchor means a DNS host is found only when its UNC path runs to the end of the
            // text or to its final newline.
            string PATTERN_DNS = @"\\\\(?:\\\\)?(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])(\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9]))*)(\\.*)?$";
            // Captures the folder after C:\Users\ up to the next backslash, again allowing doubled
            // backslashes.
            string PATTERN_NONPUBLIC_USERNAME = @"C:\\(?:\\)?Users\\(?:\\)?([^\\]+)";

            // Every match of every category is hashed in turn
            strHashedValue = strException;

            // Patterns run against the original strException while replacements build up in
            // strHashedValue, so the IP, DNS and user-name passes never see each other's hashed
            // output.
            if (Regex.IsMatch(strException, PATTERN_IP))
            {
                foreach (Match match in Regex.Matches(strException, PATTERN_IP))
                {
                    string ipAddress = match.Groups[1].Value;
                    string hashedIpAddress = new HashedSecureString(ipAddress).ToString();
                    strHashedValue = strHashedValue.Replace(ipAddress, hashedIpAddress);
                }
            }
            if (Regex.IsMatch(strException, PATTERN_DNS))
            {
                foreach (Match match in Regex.Matches(strException, PATTERN_DNS))
                {
                    string dnsName = match.Groups[1].Value;
                    string hashedDnsName = new HashedSecureString(dnsName).ToString();
                    strHashedValue = strHashedValue.Replace(dnsName, hashedDnsName);
                }
            }
            if (Regex.IsMatch(strException, PATTERN_NONPUBLIC_USERNAME, RegexOptions.IgnoreCase))
            {
                foreach (Match match in Regex.Matches(strException, PATTERN_NONPUBLIC_USERNAME, RegexOptions.IgnoreCase))
                {
                    string userName = match.Groups[1].Value;
                    // The Public profile is left readable, and the check ignores case, so PUBLIC
                    // is kept too.
                    if (!userName.Equals("public", StringComparison.OrdinalIgnoreCase))
                    {
                        string hashedUserName = new HashedSecureString(userName).ToString();
                        strHashedValue = strHashedValue.Replace(userName, hashedUserName);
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
