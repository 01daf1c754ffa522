/*
 * Runs svtoken.exe under Mono through MonoRun and checks the tokens it prints, its errors for bad
 * arguments, and its binding of a self-signed localhost certificate. Token tests decode the claims
 * part of the printed token. Binding tests read the thumbprint from the run's copied registry
 * tree, then check the LocalMachine certificate stores, the sslcert file named by
 * NETSH_SSLCERT_FILE, and the helper's log. The certificate stores lie outside the run folder, so
 * the binding tests end by unbinding or by a failed bind that removes its certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class SvtokenTests
    {
        /// <summary>
        /// The key path as Mono stores it in the copied tree, lowercase with forward slashes, which
        /// is the form RegistryValue expects.
        /// </summary>
        const string strAgentKey = "software/renvivan/appvolumes/agent";
        const string strLog = @"C:\ProgramData\Renvivan\AppVolumes\Logs/AVHttpCertHelper.log";

        // The claims of the token that svtoken printed on success.
        static string TokenClaims(Tuple<int, string> result)
        {
            // Fails unless svtoken exited with 0.
            Assert.Equal(0, result.Item1);
            // The output must be exactly this JSON, holding a token with three dot-separated parts
            // and an empty third part; the second part, the claims, is captured.
            var match = Regex.Match(result.Item2, "^\\{\"token\" : \"[^.\"]+\\.([^.\"]+)\\.\", \"error\" : \"Success\"\\}$");
            Assert.True(match.Success, result.Item2);
            // The claims are base64url: '-' and '_' are mapped back to '+' and '/', and '='
            // padding brings the length to a multiple of four. For example, a length of 10 becomes
            // 12 with two '='.
            var payload = match.Groups[1].Value.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
        }

        static X509Certificate2 StoredCertificate(StoreName storeName, string strThumbprint)
        {
            using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // A null thumbprint, as from a missing registry value, is replaced by an empty
                // string. validOnly is false so that a self-signed certificate can be found.
                return store.Certificates.Find(X509FindType.FindByThumbprint, strThumbprint ?? "", false).Cast<X509Certificate2>().FirstOrDefault();
            }
        }

        [Fact]
        public void DeviceTokenIsIssuedForTheMachineAndTheAppId()
        {
            using (var run = new MonoRun())
            {
                // The device token's audience is the given app id, its scope is Device.Read, and
                // its subject is the machine name followed by $.
                var claims = TokenClaims(run.Start("svtoken.exe", "DeviceToken", "11111111-2222-3333-4444-555555555555"));
                Assert.Contains("\"aud\":\"11111111-2222-3333-4444-555555555555\"", claims);
                Assert.Contains("\"scp\":\"Device.Read\"", claims);
                Assert.Contains("\"sub\":\"" + Environment.MachineName + "$\"", claims);

                // The token type is matched regardless of case, and a different app id gives
                // different claims.
                Assert.NotEqual(claims, TokenClaims(run.Start("svtoken.exe", "devicetoken", "other-app")));
            }
        }

        [Fact]
        public void UserTokenIsIssuedForTheUserAndGraph()
        {
            using (var run = new MonoRun())
            {
                // A user token instead has Microsoft Graph as its audience, the app id under
                // appid, and the current user name as its subject.
                var claims = TokenClaims(run.Start("svtoken.exe", "UserToken", "11111111-2222-3333-4444-555555555555"));
                Assert.Contains("\"aud\":\"https://graph.microsoft.com\"", claims);
                Assert.Contains("\"appid\":\"11111111-2222-3333-4444-555555555555\"", claims);
                Assert.Contains("\"scp\":\"User.Read\"", claims);
                Assert.Contains("\"sub\":\"" + Environment.UserName + "\"", claims);
            }
        }

        [Fact]
        public void BadArgumentsPrintTheErrorAndExit1()
        {
            using (var run = new MonoRun())
            {
                // A wrong argument count, an unknown token type and an empty app id each print a
                // JSON error and exit with 1. Bind alone exits with 1 and prints nothing.
                Assert.Equal(Tuple.Create(1, "{\"token\" : \"\", \"error\" : \"Invalid parameters\"}"), run.Start("svtoken.exe"));
                Assert.Equal(Tuple.Create(1, "{\"token\" : \"\", \"error\" : \"Invalid parameters\"}"), run.Start("svtoken.exe", "DeviceToken", "app", "extra"));
                Assert.Equal(Tuple.Create(1, "{\"token\" : \"\", \"error\" : \"Invalid token type\"}"), run.Start("svtoken.exe", "AccessToken", "app"));
                Assert.Equal(Tuple.Create(1, "{\"token\" : \"\", \"error\" : \"Invalid Entra AppId\"}"), run.Start("svtoken.exe", "UserToken", ""));
                Assert.Equal(Tuple.Create(1, ""), run.Start("svtoken.exe", "Bind"));
            }
        }

        [Fact]
        public void BindAddsCertificateBindingAndThumbprint_ASecondBindReplacesThem()
        {
            using (var run = new MonoRun())
            {
                // Binding stores the new certificate's thumbprint under the agent key in the
                // copied registry.
                Assert.Equal(0, run.Start("svtoken.exe", "BindSelfSignedCertToLocalHost").Item1);

                var strThumbprint = run.RegistryValue(strAgentKey, "Ws1CertThumbprint");
                var cert = StoredCertificate(StoreName.My, strThumbprint);
                Assert.NotNull(cert);
                Assert.Equal("CN=127.0.0.1", cert.Subject);
                Assert.Contains("DNS Name=localhost", cert.Extensions["2.5.29.17"].Format(false));
                // The same certificate must also be in the Root store.
                Assert.NotNull(StoredCertificate(StoreName.Root, strThumbprint));
                Assert.StartsWith("ipport=127.0.0.1:54312 certhash=" + strThumbprint + " appid={", run.ReadFile("sslcert"));
                Assert.Contains("Bound certificate " + strThumbprint + " to port 54312.", run.ReadFile(strLog));

                // A second bind creates a new certificate: the old one must leave the My store,
                // and the sslcert file must hold only one certhash, the new one.
                Assert.Equal(0, run.Start("svtoken.exe", "BindSelfSignedCertToLocalHost").Item1);

                var strNewThumbprint = run.RegistryValue(strAgentKey, "Ws1CertThumbprint");
                Assert.NotEqual(strThumbprint, strNewThumbprint);
                Assert.Null(StoredCertificate(StoreName.My, strThumbprint));
                Assert.NotNull(StoredCertificate(StoreName.My, strNewThumbprint));
                Assert.Equal(new[] { "certhash=" + strNewThumbprint }, Regex.Matches(run.ReadFile("sslcert"), "certhash=\\w+").Cast<Match>().Select(m => m.Value));

                // Unbinds at the end because the machine certificate stores outlive the run
                // folder.
                run.Start("svtoken.exe", "UnbindSelfSignedCertFromLocalHost");
            }
        }

        [Fact]
        public void BindThatFailsToBindThePortRemovesItsCertificate()
        {
            using (var run = new MonoRun())
            {
                // A binding on the port that netsh fails to delete (the file it rewrites is a folder), so the add fails.
                File.WriteAllText(Path.Combine(run.Folder, "sslcert"), "ipport=127.0.0.1:54312 certhash=00 appid={0} certstorename=MY\n");
                Directory.CreateDirectory(Path.Combine(run.Folder, "sslcert.tmp"));

                // Because the port binding fails, the command exits with 1.
                Assert.Equal(1, run.Start("svtoken.exe", "BindSelfSignedCertToLocalHost").Item1);

                // The thumbprint can only be taken from the log line written when the certificate
                // was created, because the registry value is not set in this case.
                var strThumbprint = Regex.Match(run.ReadFile(strLog), "Created new self-signed certificate with thumbprint: (\\w+)").Groups[1].Value;
                Assert.NotEqual("", strThumbprint);
                // Checks both stores and the registry to show that the failed bind leaves nothing
                // behind.
                Assert.Null(StoredCertificate(StoreName.My, strThumbprint));
                Assert.Null(StoredCertificate(StoreName.Root, strThumbprint));
                Assert.Null(run.RegistryValue(strAgentKey, "Ws1CertThumbprint"));
            }
        }

        [Fact]
        public void UnbindRemovesCertificateBindingAndThumbprint_WithNothingBoundItFails()
        {
            using (var run = new MonoRun())
            {
                // Binds first and reads back the thumbprint, so that the unbind has something to
                // remove.
                run.Start("svtoken.exe", "BindSelfSignedCertToLocalHost");
                var strThumbprint = run.RegistryValue(strAgentKey, "Ws1CertThumbprint");

                Assert.Equal(0, run.Start("svtoken.exe", "UnbindSelfSignedCertFromLocalHost").Item1);

                Assert.Null(StoredCertificate(StoreName.My, strThumbprint));
                Assert.Null(StoredCertificate(StoreName.Root, strThumbprint));
                // ReadFile returns an empty string for an empty or a missing file, so either
                // outcome passes here.
                Assert.Equal("", run.ReadFile("sslcert"));
                Assert.Null(run.RegistryValue(strAgentKey, "Ws1CertThumbprint"));

                // A second unbind, with no thumbprint left, exits with 1.
                Assert.Equal(1, run.Start("svtoken.exe", "UnbindSelfSignedCertFromLocalHost").Item1);
            }
        }
    }
}
