// Stand-in for the Web Account Manager sign-in service (Windows.Security.Credentials and
// Windows.Security.Authentication.Web.Core), with only the members that svtoken calls.
// It signs nobody in: the token it issues is an unsigned JWT made from the request, that is the
// provider, the scope, the client id, the "resource" property and the account (the signed-in user,
// or the machine for the system account provider).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Credentials;

namespace Windows.Security.Credentials
{
    public class WebAccountProvider
    {
        internal WebAccountProvider(string strId, string strAccountName)
        {
            Id = strId;
            AccountName = strAccountName;
        }

        public string Id { get; }

        internal string AccountName { get; }
    }
}

namespace Windows.Security.Authentication.Web.Core
{
    public class WebTokenRequest
    {
        public WebTokenRequest(WebAccountProvider provider, string scope, string clientId)
        {
            WebAccountProvider = provider;
            Scope = scope;
            ClientId = clientId;
        }

        public WebAccountProvider WebAccountProvider { get; }
        public string Scope { get; }
        public string ClientId { get; }
        public string CorrelationId { get; set; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class WebTokenResponse
    {
        internal WebTokenResponse(string strToken)
        {
            Token = strToken;
        }

        public string Token { get; }
    }

    public class WebProviderError
    {
        /// <summary>
        /// Always empty in this stub, because GetTokenSilentlyAsync here reports no error; the
        /// Windows call can return a provider error.
        /// </summary>
        public string ErrorMessage { get; } = "";
    }

    public class WebTokenRequestResult
    {
        public IReadOnlyList<WebTokenResponse> ResponseData { get; internal set; }
        public WebProviderError ResponseError { get; } = new WebProviderError();
    }

    public static class WebAuthenticationCoreManager
    {
        public static Task<WebAccountProvider> FindAccountProviderAsync(string webAccountProviderId)
        {
            return Task.FromResult(new WebAccountProvider(webAccountProviderId, Environment.UserName));
        }

        public static Task<WebAccountProvider> FindSystemAccountProviderAsync(string webAccountProviderId)
        {
            return Task.FromResult(new WebAccountProvider(webAccountProviderId, Environment.MachineName + "$"));
        }

        /// <summary>
        /// Builds an unsigned token from the request without asking any provider, and ignores
        /// CorrelationId and every property but "resource". The Windows call asks the provider for
        /// a signed token, and it can fail or report that user interaction is needed.
        /// </summary>
        public static Task<WebTokenRequestResult> GetTokenSilentlyAsync(WebTokenRequest request)
        {
            string strResource;
            request.Properties.TryGetValue("resource", out strResource);

            var strClaims = string.Format("{{\"iss\":\"{0}\",\"aud\":\"{1}\",\"appid\":\"{2}\",\"scp\":\"{3}\",\"sub\":\"{4}\"}}",
                request.WebAccountProvider.Id, strResource, request.ClientId, request.Scope, request.WebAccountProvider.AccountName);

            var result = new WebTokenRequestResult();
            result.ResponseData = new[] { new WebTokenResponse(Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(strClaims) + ".") };
            return Task.FromResult(result);
        }

        private static string Base64Url(string strText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(strText)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
