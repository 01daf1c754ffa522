/*
 * Reads one line from standard input for a named purpose. It falls back to a default at end of
 * input or on an empty line, and logs what was read unless told to hide it.
 */
namespace UIHelpers
{
	using System;
	using System.Windows;
	using System.Threading;

    public static class StdinHelper
    {

        public static String ReadStdinPipeLine(String strPurpose, String strDefault, Boolean bTraceMessage = true)
        {
            // The process that invoked this process may have had a slower setup time after CreateProcess returns and before the first stdin read.
            for (int i = 0; i < 10; i++)
            {
                if (System.Console.In.Peek() != -1) {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }

            String strReturn = Console.ReadLine();
            if (strReturn == null)
            {
                Log.WriteLog("Timeout reading stdin for " + strPurpose + ".  Using default: \"" + strDefault + "\"");
                return strDefault;
            }
            else if (strReturn == "")
            {
                Log.WriteLog("Read stdin empty line for " + strPurpose + ".  Using default: \"" + strDefault + "\"");
                return strDefault;
            }
            else {
                if (bTraceMessage) {
                    Log.WriteLog("Read stdin for " + strPurpose + ": \"" + strReturn + "\"");
                }
                else {
                    // Used when bTraceMessage is false, so the value itself stays out of the log.
                    Log.WriteLog("Read stdin for " + strPurpose + ": [private]");                
                }
                return strReturn;
            }
        }

    }

}
