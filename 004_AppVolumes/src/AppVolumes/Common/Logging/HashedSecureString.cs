/*
 * Hashes strings for logs with the ComputeXXH3Hash export of a native XxHash3.dll found under the
 * folder named by the SVAGENT environment variable. The static constructor loads the library,
 * binds the export to a delegate and frees the library at process exit; if any step fails, it
 * prints a message and leaves the delegate null. Instances hash their input only when PII logging
 * is off, and ComputeHash returns an empty string while the delegate is null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AppVolumes.Common.Logging
{
    public class HashedSecureString
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string strProcName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        // Define a static IntPtr to hold the address of the loaded DLL
        static IntPtr hModule = IntPtr.Zero;

        private string strHashedValue;

        private static ComputeXXH3HashDelegate pComputeHashDelegate;


        static HashedSecureString()
        {
            hModule = IntPtr.Zero;

            if (hModule != IntPtr.Zero) { return; }

            var strAgentPath = Environment.GetEnvironmentVariable("SVAGENT");
            if (string.IsNullOrEmpty(strAgentPath))
            {
                Console.WriteLine("DLL not found at " + Path.Combine("libs", "XxHash3.dll"));
                return;
            }

            var dllPath = Path.Combine(strAgentPath, "libs", "XxHash3.dll");

            // Check if the file exists
            if (!File.Exists(dllPath))
            {
                Console.WriteLine("DLL not found at " + dllPath);
                return;
            }

            hModule = LoadLibrary(dllPath);
            if (hModule == IntPtr.Zero)
            {
                Console.WriteLine("Failed to load DLL.");
                return;
            }

            // Registered only after a successful load, so the library stays loaded for the whole
            // time the delegate is used and is freed once, at exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                if (hModule != IntPtr.Zero)
                {
                    FreeLibrary(hModule);
                    hModule = IntPtr.Zero;
                }
            };

            var pComputeHashFunction = GetProcAddress(hModule, "ComputeXXH3Hash");
            if (pComputeHashFunction == IntPtr.Zero)
            {
                Console.WriteLine("Function not found.");
                return;
            }

            pComputeHashDelegate = Marshal.GetDelegateForFunctionPointer<ComputeXXH3HashDelegate>(pComputeHashFunction);
        }

        public HashedSecureString(string strInput)
        {
            if (GlobalLogSettings.bEnablePIILogging) {
                strHashedValue = strInput;
            } else {
                strHashedValue = ComputeHash(strInput);
            }
        }

        /// <summary>
        /// Can be called without an instance and ignores the PII setting; the input must not be
        /// null, because ToLowerInvariant is called on it.
        /// </summary>
        public static string ComputeHash(string strInput)
        {
            if (pComputeHashDelegate == null)
            {
                Console.WriteLine("DLL not initialized.");
                return "";
            }

            // Lowercasing first gives names that differ only in case the same hash; the text is
            // then encoded as UTF-16, so the length passed is in bytes ("bob" is 6 bytes), and the
            // array is pinned so the GC cannot move it during the native call. The result is
            // uppercase hex without leading zeros, at most 16 digits.
            strInput = strInput.ToLowerInvariant();

            // Convert the input string to a byte array
            byte[] input = Encoding.Unicode.GetBytes(strInput);

            // Pin the input byte array in memory
            GCHandle handle = GCHandle.Alloc(input, GCHandleType.Pinned);

            // Call the ComputeXXH3Hash function
            ulong hash = pComputeHashDelegate(handle.AddrOfPinnedObject(), (ulong)input.Length);

            // Clean up
            handle.Free();

            // Return the hash data in hexadecimal format
            return hash.ToString("X");
        }

        public override string ToString()
        {
            return strHashedValue;
        }

        /// <summary>
        /// Must match the native export: a data pointer and a byte count in, a 64-bit hash out.
        /// </summary>
        private delegate ulong ComputeXXH3HashDelegate(IntPtr pInputData, ulong ulInputSize);
    }
}
