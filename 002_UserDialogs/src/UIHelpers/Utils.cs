/*
 * Formats byte counts as text. One routine gives megabytes with fewer decimals as the value grows;
 * the other picks the largest unit that fits, up to TB.
 */
namespace UIHelpers
{
    using System;

    public static class Utils
    {

       public static String GetMegabyteStringFromBytes(Int64 i64BytesSize)
        {
            const double ONE_MEGABYTE = 1024*1024;
            String strSizeValue;
            double dSizeValue = i64BytesSize / ONE_MEGABYTE;
            // Up to 9.99 MB keeps two decimals, up to 99.9 MB one, and above that none: 5,242,880
            // bytes gives 5.00, and 52,428,800 gives 50.0.
            if (i64BytesSize <= ONE_MEGABYTE * 9.99) {
                strSizeValue = dSizeValue.ToString("#,##0.00");
            } else if (i64BytesSize > ONE_MEGABYTE * 9.99 && i64BytesSize <= ONE_MEGABYTE * 99.9) {
                strSizeValue = dSizeValue.ToString("#,##0.0");
            } else {
                strSizeValue = dSizeValue.ToString("#,##0");
            }
      		return strSizeValue;
        }

        public static String FormatByteSize(Int64 i64Bytes)
        {
            String[] asUnits = { "bytes", "KB", "MB", "GB", "TB" };
            Double dSize = i64Bytes;
            Int32 i32Index = 0;

            // 1536 bytes divides once, giving 1.5 KB; values of 1024 TB or more stay in TB.
            while (dSize >= 1024 && i32Index < asUnits.Length - 1)
            {
                dSize /= 1024;
                i32Index++;
            }

            return i32Index == 0 ? String.Format("{0:0} {1}", dSize, asUnits[i32Index]) : String.Format("{0:0.#} {1}", dSize, asUnits[i32Index]);
        }
    }
        
}
