/*
 * Manages a self-signed TLS certificate for the loopback address and its HTTP.sys binding on a
 * local port. The create path first removes any previous certificate and binding, then builds a
 * new certificate, adds it to the machine My and Root stores, binds it with netsh, and records its
 * thumbprint under the agent registry key. The remove path reads that stored thumbprint, deletes
 * the matching certificate from both stores, unbinds the port and deletes the registry value. That
 * thumbprint value is the state that links the two paths. The port comes from the same registry
 * key, is read once and cached, and progress is appended to a log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

public class AVHttpCertHelper
{
    // global variables
    static string strDnsName = "127.0.0.1";
    static string strAltDnsName = "localhost";
    static string strThumbPrintRegValueName = "Ws1CertThumbprint";
    static string strLocalWs1HttpPortRegValueName = "LocalWs1HttpPort";
    static string strRegAVAgentPath = @"SOFTWARE\Renvivan\AppVolumes\Agent";
    static string strAVLogsDirPath = @"C:\ProgramData\Renvivan\AppVolumes\Logs";
    static string strAVLogFileName = "AVHttpCertHelper.log";
    /// <summary>
    /// Static, so the "started" banner is written once per process, before that process's first log
    /// line.
    /// </summary>
    static bool isLogStarted = false;
    
    /// <summary>
    /// -1 is the "not read yet" sentinel. Any value the getter stores is between 1024 and 65535, so
    /// the registry is read only on the first access.
    /// </summary>
    static int nPort = -1;
        
    public static int Port
    {
        get {
            // A missing registry value reads as 0, fails the range check, is logged and replaced
            // by the default. A value of 8080 is kept as is. An exception from a missing agent key
            // leaves nPort at -1, so the next access tries the registry again.
            if (nPort == -1)
            {    
                int defaultPort = 54312;
                nPort = ReadPortFromRegistry();

                if (nPort < 1024 || nPort > 65535)
                {
                    Log(string.Format("Invalid port number {0} found in registry. Using default port {1}.", nPort, defaultPort), nameof(Port));
                    nPort = defaultPort;
                }
            }

            return nPort;
        }
    }

    /// <summary>
    /// There is no caching: each get reads the registry and returns null when the value is absent.
    /// Each set writes a string value. Both throw InvalidOperationException when the agent key does
    /// not exist.
    /// </summary>
    public static string ThumbprintRegValue
    {
        get
        {
            return ReadThumbPrintFromRegistry();
        }
        set
        {
            // Save the thumb print to registry
            SetThumbPrintInRegistry(value);
        }
    }

    /// <summary>
    /// Opens, appends to and closes the log file on every call. The directory is created first so
    /// the StreamWriter does not fail on a fresh machine. functionName defaults to the calling
    /// member's name.
    /// </summary>
    public static void Log(string message, [CallerMemberName] string functionName = "")
    {
        if (!Directory.Exists(strAVLogsDirPath))
        {
            Directory.CreateDirectory(strAVLogsDirPath);
        }

        using (StreamWriter avPortBinderLog = new StreamWriter(Path.Combine(strAVLogsDirPath, strAVLogFileName), true))
        {
            int nCurrentThreadId = Environment.CurrentManagedThreadId;

            if (!isLogStarted)
            {
                avPortBinderLog.WriteLine(string.Format("\n[{0}] [{1}:{2}]: *** {3} started ***", DateTime.Now, Process.GetCurrentProcess().Id, nCurrentThreadId, strAVLogFileName));
                isLogStarted = true;
            }

            avPortBinderLog.WriteLine(string.Format("[{0}] [{1}:{2}] [{3}]: {4}", DateTime.Now, Process.GetCurrentProcess().Id, nCurrentThreadId, functionName, message));
        }
    }

    /// <summary>
    /// Uses the 64-bit registry view, so a 32-bit process reads the same key as a 64-bit one. It
    /// returns null for an empty name or an absent value, and throws if the key itself is missing.
    /// </summary>
    private static object RegReadValueFromAvAgent(string strValueName)
    {
        // Open the registry key and read the value

        if (string.IsNullOrEmpty(strValueName))
        {
            Log("Invalid registry value name.", nameof(RegReadValueFromAvAgent));
            return null;
        }

        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            using (RegistryKey appKey = baseKey.OpenSubKey(strRegAVAgentPath))
            {
                if (appKey == null)
                {
                    throw new InvalidOperationException($"Registry key '{strRegAVAgentPath}' not found.");
                }

                return appKey.GetValue(strValueName);
            }
        }
    }

    /// <summary>
    /// Returns 0 for every unusable case (absent, non-numeric or overflowing) so the Port getter's
    /// range check sends all of them to the default port.
    /// </summary>
    private static int ReadPortFromRegistry()
    {
        // Open the HKLM\SOFTWARE\Renvivan\AppVolumes\Agent registry key
        // and read the hidden registry value 'LocalWs1HttpPort'
        // and returns the port number

        object regValue = RegReadValueFromAvAgent(strLocalWs1HttpPortRegValueName);

        if (regValue == null)
        {
            return 0;
        }
        else
        {
            try
            {
                // A boxed DWORD converts directly and a string such as "8080" is parsed. "abc"
                // raises FormatException and "99999999999" raises OverflowException, and both are
                // caught below.
                return Convert.ToInt32(regValue);
            }
            catch (FormatException ex)
            {
                Log($"Registry value '{strLocalWs1HttpPortRegValueName}' is not a valid integer: {ex.Message}.", nameof(ReadPortFromRegistry));
                return 0;
            }
            catch (OverflowException ex)
            {
                Log($"Registry value '{strLocalWs1HttpPortRegValueName}' is out of range for an integer: {ex.Message}.", nameof(ReadPortFromRegistry));
                return 0;
            }
        }
    }

    /// <summary>
    /// Returns null when the value is absent. A value stored with a non-string registry type makes
    /// the cast throw InvalidCastException.
    /// </summary>
    private static string ReadThumbPrintFromRegistry()
    {
        // Open the HKLM\SOFTWARE\Renvivan\AppVolumes\Agent registry key
        // and read the hidden registry value 'Ws1CertThumbprint'
        // and returns the thumbprint string
        
        object regValue = RegReadValueFromAvAgent(strThumbPrintRegValueName);

        if (regValue == null)
        {
            return null;
        }
        else
        {
            return (string)regValue;
        }
    }

    /// <summary>
    /// Opens the existing key for writing and throws if it is missing. The key is never created
    /// here.
    /// </summary>
    private static void SetThumbPrintInRegistry(string strValue)
    {
        // Open the registry key and set the value
        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            using (RegistryKey appKey = baseKey.OpenSubKey(strRegAVAgentPath, writable: true))
            {
                if (appKey == null)
                {
                    throw new InvalidOperationException($"Registry key '{strRegAVAgentPath}' not found.");
                }

                appKey.SetValue(strThumbPrintRegValueName, strValue, RegistryValueKind.String);
            }
        }
    }

    /// <summary>
    /// The field order and sizes mirror the record returned for information class 0.
    /// NtQueryInformationProcess fills it by position using the size from Marshal.SizeOf, so the
    /// layout must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_BASIC_INFORMATION
    {
        public IntPtr Reserved1;
        public IntPtr PebBaseAddress;
        public IntPtr Reserved2_0;
        public IntPtr Reserved2_1;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle,
        int processInformationClass,
        ref PROCESS_BASIC_INFORMATION processInformation,
        uint processInformationLength,
        out uint returnLength);

    /// <summary>
    /// Returns the parent PID taken from the basic process information, or -1 when the call reports
    /// a non-zero NTSTATUS. Process.GetProcessById throws if processId does not exist.
    /// </summary>
    private static int GetParentProcessId(int processId)
    {
        using (Process proc = Process.GetProcessById(processId))
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            uint returnLength;
            int status = NtQueryInformationProcess(
                proc.Handle,
                0, // ProcessBasicInformation
                ref pbi,
                (uint)Marshal.SizeOf(pbi),
                out returnLength);

            if (status != 0)
            {
                return -1;
            }

            // Converting the pointer-sized field to int fits any real PID.
            return pbi.InheritedFromUniqueProcessId.ToInt32();
        }
    }

    /// <summary>
    /// Used only for logging who launched the command. When the parent PID lookup returns -1, the
    /// name stays "Unknown" and the log line shows PID -1. strFunctionName is filled in
    /// automatically with the caller, for example Main.
    /// </summary>
    public static void PrintParentProcessDetails(string strCommand, [CallerMemberName] string strFunctionName = "")
    {
        // parent process pid
        int ppid = GetParentProcessId(Process.GetCurrentProcess().Id);
        string ppname = "Unknown";

        if (ppid > 0)
        {
            try
            {
                using (Process parentProcess = Process.GetProcessById(ppid))
                {
                    ppname = parentProcess.ProcessName;
                }
            }
            catch (Exception ex)
            {
                int hr = ex.HResult;
                
                Log(string.Format("Failed to get parent process name for PID: {0}. Exception: HRESULT: 0x{1:X8} - {2}", ppid, hr, ex.Message), nameof(PrintParentProcessDetails));
            }
        }

        // Written even when the parent name lookup failed, so every invocation leaves one line in
        // the log.
        Log(string.Format("{0} {1} invoked. Parent Process: {2}, PID: {3}", strFunctionName, strCommand, ppname, ppid), nameof(PrintParentProcessDetails));
    }

    /// <summary>
    /// Returns true only after the certificate is in both stores, bound to the port, and its
    /// thumbprint is stored. On a bind failure the new certificate is rolled back and false is
    /// returned. Store, registry and certificate-creation exceptions are not caught here and reach
    /// the caller.
    /// </summary>
    public static bool GenerateAndBindSelfSignedCert()
    {
        bool success = true;

        // Remove any existing self-signed certificate and bindings
        UnbindAndRemoveSelfSignedCert(false);

        // Check if thumbprint is already available in registry
        if (!string.IsNullOrEmpty(ThumbprintRegValue))
        {
            // Certificate already exists, no need to generate a new one
            return success;
        }

        // Create a self-signed certificate
        X509Certificate2 cert = CreateSelfSignedCertificate();
        // The thumbprint is the key that later removal uses to find this certificate in the store.
        var thumbprint = cert.Thumbprint;

        Log(@"Created new self-signed certificate with thumbprint: " + thumbprint, nameof(GenerateAndBindSelfSignedCert));

        // Add the certificate to the Local Machine Personal Store
        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            // ReadWrite is needed for Add. Disposing the store closes it.
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }

        // Add the certificate to the Local Machine Root Store. This is required until ws1 cert helper is fixed to not to check for CA
        using (var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
            rootStore.Open(OpenFlags.ReadWrite);
            rootStore.Add(cert);
        }
        
        Log("Added certificate " + thumbprint + ".", nameof(GenerateAndBindSelfSignedCert));

        // Bind the certificate to the port numnber
        success = BindCertificateToPort(cert);

        // The Port read here is the cached value, so it matches the port used in the netsh
        // command.
        if (success)
        {
            // Log the thumbprint and port
            Log(string.Format("Bound certificate {0} to port {1}.", thumbprint, Port), nameof(GenerateAndBindSelfSignedCert));
        }
        else
        {
            Log(string.Format("Failed to bind certificate {0} to port {1}.", thumbprint, Port), nameof(GenerateAndBindSelfSignedCert));

            // Store the thumbprint so that the cleanup finds the certificate added above and removes it
            ThumbprintRegValue = thumbprint;
            UnbindAndRemoveSelfSignedCert(false);

            return false;
        }

        // Store the thumbprint in the registry
        ThumbprintRegValue = thumbprint;

        // The thumbprint is written only after a successful bind, so a stored value means an
        // active binding was set up.
        return success;
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        // Subject name is the loopback address
        var subject = new X500DistinguishedName("CN=" + strDnsName);

        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The key usage allows digital signatures only and is marked critical.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

            // Add Subject Alternative Name (SAN) for both the IP address and localhost
            var sanBuilder = new SubjectAlternativeNameBuilder();
            try
            {
                // Parsing validates strDnsName. A FormatException is wrapped so the caller sees
                // which setting was wrong.
                sanBuilder.AddIpAddress(IPAddress.Parse(strDnsName));
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException($"strDnsName '{strDnsName}' is not a valid IP address.", ex);
            }
            sanBuilder.AddDnsName(strAltDnsName);
            // The SAN extension is non-critical and carries both names, so clients connecting by
            // either the address or the host name find a match.
            request.CertificateExtensions.Add(sanBuilder.Build(false));

            // Set the certificate validity period from one day before today to one year from now
            var now = DateTimeOffset.UtcNow;
            // The certificate is valid from 24 hours before creation until one year after it.
            var certificate = request.CreateSelfSigned(notBefore: now.AddDays(-1), notAfter: now.AddYears(1));

            // Export to PFX and then re-import as X509Certificate2 with KeyStorageFlags.MachineKeySet and Exportable
            var pfxBytes = certificate.Export(X509ContentType.Pfx);

            // Re-import with explicit storage flags
            var importedCert = new X509Certificate2(
                pfxBytes,
                (string)null, // No password
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
            );

            // The re-imported certificate carries a private key in the machine key set that is
            // persisted and exportable. It no longer depends on rsa, which is disposed when this
            // method returns.
            return importedCert;            
        }
    }

    private static bool UnBindCertificateFromPort()
    {
        string strNetshCommand = string.Format(@"http delete sslcert ipport={0}:{1}", strDnsName, Port);

        // Run the netsh command
        ProcessStartInfo processInfo = new ProcessStartInfo("netsh", strNetshCommand)
        {
            Verb = "runas", // Request elevation
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };

        using (Process process = Process.Start(processInfo))
        {
            // Standard output is read only after the process has exited, and it is logged whether
            // or not the command succeeded.
            process.WaitForExit();

            Log("Output of " + strNetshCommand + " : " + process.StandardOutput.ReadToEnd().Trim() + "\n", nameof(UnBindCertificateFromPort));

            // netsh exit code 0 is the only success signal. A port with no binding gives a
            // non-zero code and a return of false.
            if (process.ExitCode == 0)
            {
                Log(string.Format("Successfully unbound certificate from port {0}.", Port), nameof(UnBindCertificateFromPort));
                return true;
            }
            else
            {
                Log(string.Format("Failed to unbind certificate from port {0}. Exit code: {1}", Port, process.ExitCode), nameof(UnBindCertificateFromPort));
                return false;
            }
        }
    }

    /// <summary>
    /// Never throws: any exception (hash, parse, process start) is logged with its HRESULT and
    /// turned into false.
    /// </summary>
    private static bool BindCertificateToPort(X509Certificate2 certificate)
    {
        try
        {
            var certHash = certificate.GetCertHash();

            // Validate that the DNS name is an IP address
            IPAddress.Parse(strDnsName);

            // A fresh GUID is generated for each binding. netsh needs it wrapped in braces, which
            // the tripled braces in the format string produce.
            var appId = Guid.NewGuid();

            // BitConverter gives "AB-12-…". Removing the dashes yields "AB12…", the plain hex
            // certhash that netsh expects.
            var certHashString = BitConverter.ToString(certHash).Replace("-", "");

            // Bind the certificate to the port using netsh
            var netshCommand = string.Format(@"http add sslcert ipport={0}:{1} certhash={2} appid={{{3}}} certstorename=MY", strDnsName, Port, certHashString, appId);

            // Run the netsh command
            ProcessStartInfo processInfo = new ProcessStartInfo("netsh", netshCommand)
            {
                Verb = "runas", // Request elevation
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            // certstorename=MY points netsh at the store where GenerateAndBindSelfSignedCert added
            // the certificate.
            using (Process process = Process.Start(processInfo))
            {
                process.WaitForExit();
                Log("Output of " + netshCommand + " : " + process.StandardOutput.ReadToEnd().Trim() + "\n", nameof(BindCertificateToPort));

                if (process.ExitCode == 0)
                {
                    Log(string.Format("Successfully bound certificate to port {0}.", Port), nameof(BindCertificateToPort));
                    return true;
                }
                else
                {
                    Log(string.Format("Failed to bind certificate to port {0}. Exit code: {1}", Port, process.ExitCode), nameof(BindCertificateToPort));
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            // The HRESULT is logged as eight hex digits, for example 0x80131537, alongside the
            // message.
            int hr = ex.HResult;
            
            Log(string.Format("Failed to bind port {0} to certificate. Exception: HRESULT: 0x{1:X8} - {2}", Port, hr, ex.Message), nameof(BindCertificateToPort));

            return false;
        }
        
    }

    /// <summary>
    /// Returns true only when the port unbind step runs and netsh succeeds. When an unexpired
    /// certificate is kept, it returns false without touching the binding or the registry.
    /// </summary>
    public static bool UnbindAndRemoveSelfSignedCert(bool onlyExpired)
    {
        // This method removes the certificate with the stored thumbprint from the local machine stores and unbinds the port

        bool success = false;

        var thumbprint = ThumbprintRegValue;

        // With onlyExpired false, removal is always decided. With onlyExpired true, it is decided
        // only if no thumbprint is stored. For example, onlyExpired true with a stored thumbprint
        // for an unexpired certificate keeps everything.
        var bContinueToRemove = (!onlyExpired || String.IsNullOrEmpty(thumbprint));

        if (!String.IsNullOrEmpty(thumbprint))
        {
            X509Certificate2Collection collection;

            // Retrieve Certificates with specific SubjectName
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // The search covers the My store by subject name only. The thumbprint filter is
                // applied in the loop below.
                collection = store.Certificates.Find(X509FindType.FindBySubjectName, strDnsName, false);
                store.Close();
            }

            Log(String.Format("Found {0} {1} certificates", collection.Count, strDnsName), nameof(UnbindAndRemoveSelfSignedCert));

            // If no certificates found, then remove expired cert
            if (collection.Count == 0)
            {
                // With no certificate left to inspect, the stale binding and registry value are
                // still cleaned up.
                Log(@"No certificates found with subject name " + strDnsName + @".", nameof(UnbindAndRemoveSelfSignedCert));
                bContinueToRemove = true;
            }

            var hasMatch = false;

            foreach (var cert in collection)
            {
                Log(string.Format("Certificate thumbprint: {0}, NotBefore: {1}, NotAfter: {2}", cert.Thumbprint, cert.NotBefore, cert.NotAfter), nameof(UnbindAndRemoveSelfSignedCert));

                // This is an exact string comparison. It works because the stored value was taken
                // from cert.Thumbprint in the same format.
                var match = thumbprint == cert.Thumbprint;

                if (match)
                {
                    hasMatch = true;
                }
                else
                {
                    continue;
                }

                // The expiry check runs only for onlyExpired calls that have not yet decided to
                // remove. It compares local time against NotAfter.
                if (!bContinueToRemove)
                {
                    Log(@"Certificate " + thumbprint + @" match found. Checking expiration.", nameof(UnbindAndRemoveSelfSignedCert));

                    // Check if the certificate is expired
                    var isExpired = DateTime.Now >= cert.NotAfter;

                    Log(string.Format("Certificate {0} match found. Expired: {1}", thumbprint, isExpired), nameof(UnbindAndRemoveSelfSignedCert));

                    if (isExpired)
                    {
                        bContinueToRemove = true;
                    }
                }

                // An unexpired match ends the search. bContinueToRemove stays false, so nothing
                // below is removed.
                if (!bContinueToRemove)
                {
                    break;
                }

                Log(@"Proceeding to remove certificate " + thumbprint + @".", nameof(UnbindAndRemoveSelfSignedCert));

                // The same certificate object is removed from My and then from Root, mirroring the
                // two adds in GenerateAndBindSelfSignedCert.
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(cert);
                    store.Close();
                }

                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(cert);
                    store.Close();
                }

                Log(@"Removed certificate " + thumbprint + @".", nameof(UnbindAndRemoveSelfSignedCert));
                // Only the first matching certificate is processed.
                break;
            }

            // A stored thumbprint with no matching certificate is treated as stale, so the binding
            // and registry value are cleaned up.
            if (hasMatch == false)
            {
                Log(@"No matching certificate found for thumbprint " + thumbprint + @".", nameof(UnbindAndRemoveSelfSignedCert));
                bContinueToRemove = true;
            }
        }

        if (bContinueToRemove)
        {
            // The return value reflects only this netsh call. The registry value is deleted below
            // even if the unbind fails.
            success = UnBindCertificateFromPort();

            // Remove the thumbprint from the registry if no expired certificate found or matching
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey appKey = baseKey.OpenSubKey(strRegAVAgentPath, writable: true))
                {
                    // Unlike the other registry helpers, a missing key is tolerated here, and a
                    // missing value does not throw.
                    appKey?.DeleteValue(strThumbPrintRegValueName, throwOnMissingValue: false);
                }
            }
        }

        return success;
    }
}
