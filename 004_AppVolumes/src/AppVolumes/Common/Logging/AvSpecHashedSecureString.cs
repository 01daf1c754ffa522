/*
 * When PII logging is off, rewrites a JSON text so that the value of every "path" key and every
 * quoted string inside a "paths" array is replaced by its PathHashedSecureString form; when it is
 * on, the text is kept as given. The result is built once in the constructor, and ToString returns
 * it.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;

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

            string strJsonPathPattern = @"""path""[\s]*:[\s]*""([^""]*)""";
            // The character before paths must be a quote or whitespace, so a key such as
            // "subpaths" is not taken, and group 1 runs up to the first closing bracket.
            string strJsonPathsArrayPattern = @"[""\s]paths[""\s]*:\s*\[([^\]]*)\]";

            Regex JsonPathPattern = new Regex(strJsonPathPattern, RegexOptions.IgnoreCase);
            Regex JsonPathsArrayPattern = new Regex(strJsonPathsArrayPattern, RegexOptions.IgnoreCase);

            StringBuilder strBuilder = new StringBuilder(strJson);

            foreach (Match match in JsonPathPattern.Matches(strJson))
            {
                string strPath = match.Groups[1].Value;
                // StringBuilder.Replace throws on an empty old value, so an empty path such as
                // "path": "" is skipped.
                if (strPath.Length == 0) { continue; }
                string strSecuredPath = new PathHashedSecureString(strPath).ToString();
                // Replace swaps every occurrence of the path anywhere in the builder, not only the
                // matched one.
                strBuilder.Replace(strPath, strSecuredPath);
            }

            foreach (Match match in JsonPathsArrayPattern.Matches(strJson))
            {
                string strPathsArray = match.Groups[1].Value;
                Regex pathRegex = new Regex(@"""(.*?)""");

                foreach (Match pathMatch in pathRegex.Matches(strPathsArray))
                {
                    if (pathMatch.Groups[1].Length == 0) { continue; }
                    string strNewPath = new PathHashedSecureString(pathMatch.Groups[1].Value).ToString();
                    strBuilder.Replace(pathMatch.Groups[1].Value, strNewPath);
                }
            }

            strHashedValue = strBuilder.ToString();
        }

        public override string ToString()
        {
            return strHashedValue;
        }
    }
}
