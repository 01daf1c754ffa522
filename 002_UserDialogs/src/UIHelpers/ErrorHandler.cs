/*
 * Holds Win32-style result codes and one exit routine, which flushes the log, records the code,
 * and ends the process either through the window and WPF shutdown or at once.
 */
namespace UIHelpers {
    using System;
    using System.Windows;

    public static class ErrorHandler
    {
      public const Int32 ERROR_SUCCESS = 0;
      public const Int32 ERROR_FILE_NOT_FOUND = 2;
      public const Int32 WAIT_TIMEOUT = 0x102;
      public const Int32 ERROR_INVALID_PARAMETER = 87;
      public const Int32 ERROR_IO_PENDING = 997;
      public const Int32 ERROR_CANCELLED = 1223;
      public const Int32 ERROR_INTERNAL_ERROR = 1359;

      public static void ExitWithReturnCode(Window window, Int32 iError)
      {
          // Exit the application with a specific return code.
          // https://learn.microsoft.com/en-us/dotnet/api/system.environment.exitcode
          Log.Flush();
          System.Environment.ExitCode = iError;
          if (window != null) {
            window.Close();
            Application.Current.Shutdown(iError);
          }
          else {
            // With no window the process ends here, so a caller that passes null never reaches the
            // code after the call.
            System.Environment.Exit(iError);
          }
      }

    }

}
