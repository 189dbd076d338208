using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LorreTor;

/// <summary>
/// Sends bytes to a printer through the Windows spooler as one RAW document, unchanged by any
/// driver, e.g. the ESC/POS drawer kick.
/// </summary>
internal static class RawPrinterHelper
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>Throws a Win32Exception with the spooler's error when a step fails or writes short.</summary>
    public static void SendBytesToPrinter(string printerName, byte[] bytes, string documentName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var docInfo = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref docInfo) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The error is read right after the step that failed; the document is ended either way.
            int error = 0, written = 0;
            if (!StartPagePrinter(printer) || !WritePrinter(printer, bytes, bytes.Length, out written) || !EndPagePrinter(printer))
                error = Marshal.GetLastWin32Error();
            if (!EndDocPrinter(printer) && error == 0)
                error = Marshal.GetLastWin32Error();
            if (error != 0)
                throw new Win32Exception(error);
            if (written != bytes.Length)
                throw new Win32Exception($"The printer took {written} of {bytes.Length} bytes.");
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}
