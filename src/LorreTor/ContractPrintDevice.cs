using System.ComponentModel;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using static LorreTor.PdfPrintHelper;

namespace LorreTor;

/// <summary>
/// A printer device context for contracts, driven through Windows GDI: A4 when the printer offers
/// it, else Letter, and the document, pages and geometry that ContractPdfPrinter works with.
/// </summary>
internal static class ContractPrintDevice
{
    /// <summary>Deletes the printer DC when disposed.</summary>
    internal sealed class DeviceContext() : SafeHandleZeroOrMinusOneIsInvalid(ownsHandle: true)
    {
        protected override bool ReleaseHandle() => DeleteDC(handle);
    }

    /// <summary>Paper and Printable are in hundredths of an inch, Printable in paper coordinates.</summary>
    internal readonly record struct Geometry(SizeF Paper, RectangleF Printable, int DpiX, int DpiY)
    {
        /// <summary>True when Paper is the given paper in the given orientation.</summary>
        public bool Matches(PaperKind paper, bool landscape)
        {
            // Hundredths of an inch: A4 is 210 × 297 mm, Letter 8.5 × 11 in.
            var (width, height) = paper == PaperKind.A4 ? (827, 1169) : (850, 1100);
            if (landscape) (width, height) = (height, width);
            return MatchesPaper(new PaperSize(paper.ToString(), width, height),
                (int)Math.Round(Paper.Width), (int)Math.Round(Paper.Height));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        public string DocName;
        public string? Output;
        public string? DataType;
        public int Type;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateDCW")]
    private static extern IntPtr CreateDC(string? driver, string device, string? output, IntPtr devMode);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocW")]
    private static extern int StartDoc(IntPtr hdc, ref DocInfo docInfo);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "AbortDoc")]
    private static extern int AbortDocument(IntPtr hdc);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>
    /// A DC on the printer's DEVMODE with A4 when the printer lists it, else Letter, and the
    /// orientation and copies set. The paper chosen is given back.
    /// </summary>
    public static DeviceContext Open(string printerName, bool landscape, short copies, out PaperKind paper)
    {
        var printer = new PrinterSettings { PrinterName = printerName, Copies = copies };
        if (!printer.IsValid)
            throw new InvalidOperationException($"The printer {printerName} was not found.");
        var sizes = printer.PaperSizes.Cast<PaperSize>().ToList();
        var chosen = sizes.FirstOrDefault(size => size.Kind == PaperKind.A4)
            ?? sizes.FirstOrDefault(size => size.Kind == PaperKind.Letter);
        paper = chosen?.Kind ?? PaperKind.Letter;
        var page = new PageSettings(printer) { Landscape = landscape };
        if (chosen is not null) page.PaperSize = chosen;

        IntPtr devMode = printer.GetHdevmode(page);
        try
        {
            var device = new DeviceContext();
            Marshal.InitHandle(device, CreateDC(null, printerName, null, GlobalLock(devMode)));
            if (device.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return device;
        }
        finally
        {
            GlobalUnlock(devMode);
            GlobalFree(devMode);
        }
    }

    public static Geometry ReadGeometry(DeviceContext device)
    {
        IntPtr hdc = device.DangerousGetHandle();
        int Caps(DeviceCapability capability) => GetDeviceCaps(hdc, capability);
        int dpiX = Caps(DeviceCapability.LogPixelsX), dpiY = Caps(DeviceCapability.LogPixelsY);
        // Device pixels become hundredths of an inch, e.g. 2480 px at 300 dpi becomes 826.7.
        return new Geometry(
            new SizeF(Caps(DeviceCapability.PhysicalWidth) * 100F / dpiX, Caps(DeviceCapability.PhysicalHeight) * 100F / dpiY),
            new RectangleF(
                Caps(DeviceCapability.PhysicalOffsetX) * 100F / dpiX, Caps(DeviceCapability.PhysicalOffsetY) * 100F / dpiY,
                Caps(DeviceCapability.PrintableWidth) * 100F / dpiX, Caps(DeviceCapability.PrintableHeight) * 100F / dpiY),
            dpiX,
            dpiY);
    }

    /// <summary>Begins the document, written to outputFile when one is given.</summary>
    public static void Start(DeviceContext device, string? outputFile)
    {
        var docInfo = new DocInfo
        {
            Size = Marshal.SizeOf<DocInfo>(),
            DocName = "BrareVan Companion Contract",
            Output = outputFile,
        };
        Check(StartDoc(device.DangerousGetHandle(), ref docInfo));
    }

    public static void BeginPage(DeviceContext device) => Check(StartPage(device.DangerousGetHandle()));

    public static void FinishPage(DeviceContext device) => Check(EndPage(device.DangerousGetHandle()));

    public static void Finish(DeviceContext device) => Check(EndDoc(device.DangerousGetHandle()));

    /// <summary>Runs while another failure is handled, so its own result is not checked.</summary>
    public static void AbortDoc(DeviceContext device) => AbortDocument(device.DangerousGetHandle());

    private static void Check(int result)
    {
        if (result <= 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
