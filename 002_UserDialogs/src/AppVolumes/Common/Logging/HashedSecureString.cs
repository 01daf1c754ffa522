/*
 * Wraps a string for logging so that, when PII logging is off, only a hexadecimal XXH3 hash of it
 * is kept. The static constructor loads XxHash3.dll from the libs folder under the SVAGENT
 * environment variable and binds its ComputeXXH3Hash export to a delegate. The instance
 * constructor and ComputeHash use that delegate, and ToString returns the kept value. If any load
 * step fails, the delegate stays null and every hash comes back as an empty string.
 */
using AppVolumes.Common.Logging;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AppVolumes.Common.Logging
{
    public class HashedSecureString
    {
        /// <summary>
        /// Either the raw input or its hash, fixed at construction and returned by ToString.
        /// </summary>
        private string strHashedValue;

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string strProcName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        // Delegate for calling the unmanaged function
        private delegate ulong ComputeXXH3HashDelegate(IntPtr pInputData, ulong ulInputSize);

        static IntPtr hModule = IntPtr.Zero;
        /// <summary>
        /// Stays null unless every load step below succeeds; ComputeHash checks it before each
        /// call.
        /// </summary>
        private static ComputeXXH3HashDelegate pComputeHashDelegate;

        static HashedSecureString()
        {
            // Load the unmanaged DLL
            if (hModule != IntPtr.Zero)
            {
                return;
            }

            string strAgentPath = Environment.GetEnvironmentVariable("SVAGENT");
            if (string.IsNullOrEmpty(strAgentPath))
            {
                Console.WriteLine("DLL not found at " + Path.Combine("libs", "XxHash3.dll"));
                return;
            }
            string dllPath = Path.Combine(strAgentPath, "libs", "XxHash3.dll");
            // Ensure the DLL exists
            if (!File.Exists(dllPath))
            {
                Console.WriteLine($"DLL not found at {dllPath}");
                return;
            }

            // Load the DLL
            hModule = LoadLibrary(dllPath);
            if (hModule == IntPtr.Zero)
            {
                Console.WriteLine("Failed to load DLL.");
                return;
            }

            // Register cleanup for unmanaged library
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                if (hModule != IntPtr.Zero)
                {
                    FreeLibrary(hModule);
                    hModule = IntPtr.Zero;
                }
            };

            // Get the function pointer for "ComputeXXH3Hash"
            IntPtr pFunc = GetProcAddress(hModule, "ComputeXXH3Hash");
            if (pFunc == IntPtr.Zero)
            {
                Console.WriteLine("Function not found.");
                return;
            }

            // Convert the function pointer to a callable delegate
            pComputeHashDelegate = Marshal.GetDelegateForFunctionPointer<ComputeXXH3HashDelegate>(pFunc);
        }

        public HashedSecureString(string strInput)
        {
            // With PII logging enabled, the input is kept unhashed.
            if (GlobalLogSettings.bEnablePIILogging)
            {
                strHashedValue = strInput;
                return;
            }

            strHashedValue = ComputeHash(strInput);
        }

        public static string ComputeHash(string strInput)
        {

            // Ensure the function is available
            if (pComputeHashDelegate == null)
            {
                Console.WriteLine("DLL not initialized.");
                return "";
            }

            // Convert to lowercase and get bytes
            strInput = strInput.ToLowerInvariant();
            // Lowercasing first makes case variants hash alike. The bytes are UTF-16LE, two per
            // character, so "ab" passes 4 bytes.
            byte[] byteData = Encoding.Unicode.GetBytes(strInput);

            // Pin memory for passing to unmanaged code
            GCHandle handle = GCHandle.Alloc(byteData, GCHandleType.Pinned);

            // The array is pinned so the garbage collector cannot move it while native code reads
            // from the address.
            ulong ulHashValue = pComputeHashDelegate(handle.AddrOfPinnedObject(), (ulong)byteData.Length);

            // Free the pinned memory
            handle.Free();

            // Formats as uppercase hex with no leading zeros, so the result has 1 to 16
            // characters.
            return ulHashValue.ToString("X");
        }

        public override string ToString()
        {
            return strHashedValue;
        }
    }
}
