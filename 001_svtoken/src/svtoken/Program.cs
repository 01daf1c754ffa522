/*
 * Command-line entry point with two modes chosen by argument count. One argument selects a
 * certificate command that is forwarded to AVHttpCertHelper; the outcome goes to the log file and
 * the process exit code. Two arguments (token type and application id) request a token silently
 * through the Windows web account manager, retrying on failures. The result is written to standard
 * output as one JSON-like object holding a token and an error text.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Authentication.Web.Core;
using Windows.Security.Credentials;

namespace svtoken
{
    class svtoken
    {
        /// <summary>
        /// Exit code 0 means success and 1 means failure in both modes. Zero arguments or three or
        /// more arguments fall through to the invalid-parameters branch.
        /// </summary>
        static int Main(string[] args)
        {

            // An unrecognised single argument matches neither command, so it returns 1 without
            // writing anything to standard output.
            if (args.Length == 1)
            {
                var strCommand = args[0];

                var bCommandSuccess = false;

                try
                {
                    // Command names are compared case-insensitively, so
                    // "bindselfsignedcerttolocalhost" also matches.
                    if (string.Equals(strCommand, "BindSelfSignedCertToLocalHost", 
                        StringComparison.OrdinalIgnoreCase))
                    {
                        AVHttpCertHelper.PrintParentProcessDetails(strCommand);

                        bCommandSuccess = AVHttpCertHelper.GenerateAndBindSelfSignedCert();

                    }
                    else if (string.Equals(strCommand, "UnbindSelfSignedCertFromLocalHost", 
                        StringComparison.OrdinalIgnoreCase))
                    {
                        AVHttpCertHelper.PrintParentProcessDetails(strCommand);

                        bCommandSuccess = AVHttpCertHelper.UnbindAndRemoveSelfSignedCert(false);
                    }
                    
                }
                catch (Exception ex)
                {
                    bCommandSuccess = false;

                    var hr = ex.HResult;

                    AVHttpCertHelper.Log(string.Format("Exception thrown while handling [{0}] command. Exception: HRESULT: 0x{1:X8} - {2}",
                                                       strCommand, hr, ex.Message), nameof(Main));

                }

                // In certificate mode nothing is written to standard output; callers see only the
                // exit code and the log file.
                return bCommandSuccess ? 0 : 1;
            }
            else if (args.Length != 2)
            {
                // Every invalid input in token mode still produces an output object, with an empty
                // token and a reason.
                SendTokenToPipe(string.Empty, "Invalid parameters");
                return 1;
            }

            var tokenType = args[0];

            if (!string.Equals(tokenType, "DeviceToken", StringComparison.OrdinalIgnoreCase) && 
                !string.Equals(tokenType, "UserToken", StringComparison.OrdinalIgnoreCase))
            {
                SendTokenToPipe(string.Empty, "Invalid token type");
                return 1;
            }

            var appId = args[1];

            if (appId.Length == 0)
            {
                SendTokenToPipe(string.Empty, "Invalid Entra AppId");
                return 1;
            }

            // .Result blocks Main until every retry has finished.
            var bTokenGenerated = GenerateEntraToken(tokenType, appId).Result;

            return bTokenGenerated ? 0 : 1;
        }

        /// <summary>
        /// Makes up to 15 attempts. Exceptions wait 4 seconds before the next attempt, so the waits
        /// alone can add up to about 60 seconds. An empty token with no exception retries
        /// immediately. Output is written exactly once, either the token or the last error.
        /// </summary>
        static async Task<bool> GenerateEntraToken(string tokenType, string appId)
        {
            int entraTokenMaxRetryCount = 15;
            string error = "Failed to generate Entra token";
            int retryCount = 0;

            while (retryCount < entraTokenMaxRetryCount)
            {
                try
                {
                    retryCount++;

                    string token = null;

                    if (string.Equals(tokenType, "DeviceToken", StringComparison.OrdinalIgnoreCase))
                    {
                        token = await GetDeviceToken(appId);
                    }

                    if (string.Equals(tokenType, "UserToken", StringComparison.OrdinalIgnoreCase))
                    {
                        token = await GetUserToken(appId);
                    }

                    // The first non-empty token is written and ends the loop. The error text
                    // "Success" marks this case.
                    if (token != null && token.Length > 0)
                    {
                        SendTokenToPipe(token, "Success");
                        return true;
                    }
                    
                }
                catch (Exception ex)
                {
                    // wait for 4 seconds before retrying
                    System.Threading.Thread.Sleep(4000);
                    // Only the last exception's message is kept. If no attempt threw, the default
                    // failure text is reported.
                    error = ex.Message;
                }
            }

            SendTokenToPipe(string.Empty, error);
            return false;
        }

        /// <summary>
        /// Writes nothing when both arguments are empty. Otherwise it writes a single object with
        /// no trailing newline.
        /// </summary>
        static void SendTokenToPipe(string token, string error)
        {
            if (string.IsNullOrEmpty(token) == false || string.IsNullOrEmpty(error) == false)
            {
                // For example, token abc with error Success prints {"token" : "abc", "error" :
                // "Success"}.
                string payload = string.Format("\"token\" : \"{0}\", \"error\" : \"{1}\"", JsonEscape(token), JsonEscape(error));
                Console.Write("{" + payload + "}");
            }
        }

        /// <summary>
        /// Escapes per JSON string rules so token or error text cannot break the printed object.
        /// Null and empty both become an empty string.
        /// </summary>
        private static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // The 16 spare characters leave room for a few escapes before the builder has to grow.
            StringBuilder builder = new StringBuilder(value.Length + 16);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\f':
                        builder.Append("\\f");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            builder.Append("\\u");
                            builder.Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            return builder.ToString();
        }
     

        /// <summary>
        /// Requests a token for the signed-in user with scope User.Read, using appId as the client
        /// id and Microsoft Graph as the resource.
        /// </summary>
        static async Task<string> GetUserToken(string appId)
        {
            var provider = 
                await WebAuthenticationCoreManager.FindAccountProviderAsync("https://login.windows.net");

            var request = new WebTokenRequest(provider, "User.Read", appId);

            request.CorrelationId = Guid.NewGuid().ToString();
            request.Properties.Add("resource", "https://graph.microsoft.com");

            // The silent request never shows UI. If interaction would be needed, it yields no
            // token and the failure becomes an exception below.
            var result = await WebAuthenticationCoreManager.GetTokenSilentlyAsync(request);

            // Only the first response's token is used. An empty response list counts as failure.
            var token = result.ResponseData.Count > 0 ? result.ResponseData[0].Token : string.Empty;

            if (token.Length == 0)
            {
                if (!string.IsNullOrEmpty(result.ResponseError.ErrorMessage))
                {
                    // The provider's error message, when present, becomes the exception message
                    // that GenerateEntraToken reports.
                    throw new Exception(result.ResponseError.ErrorMessage);
                }

                throw new Exception("Failed to generate user token");
            }

            return token;
        }

        /// <summary>
        /// Uses the system account provider rather than a user account, with scope Device.Read and
        /// appId as the client id.
        /// </summary>
        static async Task<string> GetDeviceToken(string appId)
        {
            var provider =
                await WebAuthenticationCoreManager.FindSystemAccountProviderAsync("https://login.windows.net");
            var request = new WebTokenRequest(provider, "Device.Read", appId);

            request.CorrelationId = Guid.NewGuid().ToString();
            // Here the resource is the application id itself, and a DeviceAuth token type is
            // requested.
            request.Properties.Add("resource", appId);
            request.Properties.Add("client_TokenType", "DeviceAuth");

            var result = await WebAuthenticationCoreManager.GetTokenSilentlyAsync(request);

            // Failure handling mirrors GetUserToken: an empty result throws with the provider
            // message or a device-specific default.
            var token = result.ResponseData.Count > 0 ? result.ResponseData[0].Token : string.Empty;

            if (token.Length == 0)
            {
                if (!string.IsNullOrEmpty(result.ResponseError.ErrorMessage))
                {
                    throw new Exception(result.ResponseError.ErrorMessage);
                }

                throw new Exception("Failed to generate device token");
            }

            return token;
        }
    }
}
