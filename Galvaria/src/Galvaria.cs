/*
 * Sends labels to printers and turns loosely typed parsed data into branch, user and order
 * records. Print reads the current settings, builds the view with LabelView, and then either
 * writes it to a dump folder, rasterises it to ESC/POS bytes for a RAW spool job on tape printers,
 * or prints it through the driver. Describe queries the spooler for offline state and decides
 * whether a printer is tape from its default paper width, falling back to its name; List and Guess
 * build on it. J offers lenient accessors over string-keyed dictionaries, which never throw for
 * missing or mistyped values, and the From factories rely on them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvaria;

namespace Galvaria;

/// <summary>
/// Tape selects the raw ESC/POS path in Print; Offline makes Print refuse the printer and Guess
/// skip it.
/// </summary>
public class PrinterInfo
{
    public string Name = "";
    public bool Tape, Offline;
}

public static class LabelPrinter
{
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string name, out nint handle, nint defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(nint handle);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinter(nint handle, int level, nint buffer, int size, out int needed);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDocPrinter(nint handle, int level, ref DOC_INFO_1 doc);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PRINTER_INFO_2
    {
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public nint pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    /// <summary>
    /// Raised with a localized message whenever Print gives up. Subscribers are called on the
    /// printing thread.
    /// </summary>
    public static event Action<string>? Failed;

    // `null` copies follows the settings' `LabelCopies`. With no printer
    // configured nothing is printed, and the failure is reported unless quiet.
    public static bool Print(LabelData data, bool quiet = false, int? copies = null)
    {
        var cfg = Store.Current;
        string printer = cfg.Printer;
        // quiet suppresses only this report. Offline, unknown and failing printers are always
        // reported.
        if (printer.Length == 0) { if (!quiet) Failed?.Invoke(L.T("print.noPrinter")); return false; }
        try
        {
            var view = LabelView.Build(data, cfg);
            int n = copies ?? cfg.LabelCopies;
            // The dump check comes before any spooler query, so with the dump folder set, labels
            // are written even if the named printer doesn't exist. The copy count is not used for
            // dumps.
            if (DumpDir != null) { Dump(view, cfg.Paper, data.Code); return true; }

            var info = Describe(printer);
            if (info is null || info.Offline)
            {
                Failed?.Invoke(L.F("print.unavailable", printer));
                return false;
            }
            if (info.Tape)
            {
                var bytes = EscPos(Raster(view, cfg.Paper, out int w, out int h), w, h);
                for (int i = 0; i < n; i++) SendRaw(printer, "Galvaria " + data.Code, bytes);
            }
            else for (int i = 0; i < n; i++) PrintByDriver(printer, view, "Galvaria " + data.Code);
            return true;
        }
        catch (Exception)
        {
            Failed?.Invoke(L.F("print.unavailable", printer));
            return false;
        }
    }

    // Dots across the 203 dpi head: 384 on 58 mm tape, 576 on 80 mm.
    static int Dots(int paper) => paper == 58 ? 384 : 576;

    // Renders the label onto white at 203 dpi and thresholds it to one bit
    // per dot, high bit first; the bitmap ends 32 rows below the last black dot.
    static byte[] Raster(FrameworkElement view, int paper, out int width, out int height)
    {
        width = Dots(paper);
        // Lays out at the label's fixed width with unlimited height, so the row count follows the
        // content.
        view.Measure(new Size(view.Width, double.PositiveInfinity));
        view.Arrange(new Rect(view.DesiredSize));
        view.UpdateLayout();
        // Example: a label 300 DIPs tall gives ceil(300 × 203.2 / 96) = 635 rows.
        int rows = (int)Math.Ceiling(view.DesiredSize.Height * 203.2 / 96);
        var bitmap = new RenderTargetBitmap(width, rows, 203.2, 203.2, PixelFormats.Pbgra32);
        // A new Pbgra32 bitmap starts fully transparent, and transparent pixels read as black in
        // the luminance test below, so white is painted first; the extra DIP covers the rounded-up
        // last row.
        var background = new DrawingVisual();
        using (var dc = background.RenderOpen())
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, view.Width, view.DesiredSize.Height + 1));
        bitmap.Render(background);
        bitmap.Render(view);
        var pixels = new byte[width * rows * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        int stride = width / 8;
        var bits = new byte[stride * rows];
        int last = 0;
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // In Pbgra32 the bytes are blue, green, red, so this weights them 11, 59 and 30
                // percent. A weighted value below 150 out of 255 becomes a black dot.
                if ((pixels[i] * 11 + pixels[i + 1] * 59 + pixels[i + 2] * 30) / 100 < 150)
                {
                    // Example: x = 10 sets bit 0x20 in the row's second byte; with 576 dots a row
                    // is 72 bytes.
                    bits[y * stride + x / 8] |= (byte)(128 >> x % 8);
                    last = y;
                }
            }
        // last marks the lowest row with a black dot. With no black at all, it stays 0 and the
        // bitmap keeps 33 rows.
        height = last + 1 + 32;
        // Resizing trims blank rows at the bottom; if the 32 extra rows run past the rendered
        // height, Array.Resize pads with zero bytes, which print as white.
        Array.Resize(ref bits, stride * height);
        return bits;
    }

    // ESC @, the bitmap as GS v 0 bands of at most 96 rows, then GS V cut.
    static byte[] EscPos(byte[] bits, int width, int height)
    {
        int stride = width / 8;
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 27, 64 }, 0, 2);
        // Example: 200 rows go out as bands of 96, 96 and 8.
        for (int y = 0; y < height; y += 96)
        {
            int band = Math.Min(96, height - y);
            // Width in bytes and band height are written low byte first.
            ms.Write(new byte[] { 29, 118, 48, 0, (byte)(stride & 255), (byte)(stride >> 8), (byte)(band & 255), (byte)(band >> 8) }, 0, 8);
            ms.Write(bits, y * stride, band * stride);
        }
        ms.Write(new byte[] { 29, 86, 66, 0 }, 0, 4);
        return ms.ToArray();
    }

    // With the dump folder set, a label becomes files instead of a print:
    // the ESC/POS bytes and a PNG of the same pixels.
    static void Dump(FrameworkElement view, int paper, string code)
    {
        var bits = Raster(view, paper, out int width, out int height);
        Directory.CreateDirectory(DumpDir!);
        // dumpNo counts up within the process, giving names such as label-1-CODE and label-2-CODE.
        string name = Path.Combine(DumpDir!, "label-" + (++dumpNo) + "-" + code);
        File.WriteAllBytes(name + ".bin", EscPos(bits, width, height));
        var preview = BitmapSource.Create(width, height, 203.2, 203.2, PixelFormats.BlackWhite, null,
            bits.Select(b => (byte)~b).ToArray(), width / 8);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(preview));
        using var file = File.Create(name + ".png");
        encoder.Save(file);
    }

    // Printers that are not tape go through their driver, with the label
    // placed at the page's imageable origin.
    static void PrintByDriver(string printer, FrameworkElement view, string title)
    {
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(printer);
        // Uses the queue's user ticket when there is one, and otherwise its default ticket.
        var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket };
        var area = queue.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea;
        view.Measure(new Size(view.Width, double.PositiveInfinity));
        var page = new Canvas();
        // The imageable area's origin is the offset of the printable region on the page; without
        // it the label would start at the physical page corner. A missing area places the label at
        // zero.
        Canvas.SetLeft(view, area?.OriginWidth ?? 0);
        Canvas.SetTop(view, area?.OriginHeight ?? 0);
        page.Children.Add(view);
        try
        {
            page.Measure(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
            page.Arrange(new Rect(0, 0, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
            page.UpdateLayout();
            dialog.PrintVisual(page, title);
        }
        finally { page.Children.Remove(view); }
    }

    /// <summary>
    /// Runs on a pool thread because Describe opens each printer through the spooler.
    /// </summary>
    public static Task<List<PrinterInfo>> List() => Task.Run(() =>
    {
        var list = new List<PrinterInfo>();
        try
        {
            foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                // Fax queues are left out of the list.
                if (name.IndexOf("fax", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("факс", StringComparison.OrdinalIgnoreCase) < 0)
                    if (Describe(name) is { } info) list.Add(info);
            }
        }
        catch { } // no spooler
        // Tape printers come first, and each group is sorted by name ignoring case.
        return list.OrderByDescending(p => p.Tape).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    });

    // A printer left offline swallows the job while the form reads
    // "printed" — checked before the job goes out.
    const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x400, PRINTER_STATUS_OFFLINE = 0x80;

    // An online tape printer whose name looks like a receipt printer,
    // else the first online tape printer.
    public static PrinterInfo? Guess(List<PrinterInfo> list) =>
        list.FirstOrDefault(p => p.Tape && !p.Offline && TapeName.IsMatch(p.Name))
        ?? list.FirstOrDefault(p => p.Tape && !p.Offline);

    static PrinterInfo? Describe(string name)
    {
        // A printer that can't be opened yields null, so List omits it and Print reports it as
        // unavailable.
        if (!OpenPrinter(name, out nint h, IntPtr.Zero)) return null;
        try
        {
            var info = new PrinterInfo { Name = name };
            // The first call, with no buffer, only reports the size that the second call needs.
            GetPrinter(h, 2, IntPtr.Zero, 0, out int needed);
            if (needed > 0)
            {
                nint buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (GetPrinter(h, 2, buffer, needed, out needed))
                    {
                        var p = (PRINTER_INFO_2)Marshal.PtrToStructure(buffer, typeof(PRINTER_INFO_2))!;
                        // Either the work-offline attribute or the offline status marks the
                        // printer as offline. If GetPrinter fails, Offline stays false.
                        info.Offline = (p.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 || (p.Status & PRINTER_STATUS_OFFLINE) != 0;
                    }
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            try
            {
                var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = name };
                // PaperSize.Width is in hundredths of an inch, so default paper at most 4 inches
                // (about 101.6 mm) wide counts as tape.
                info.Tape = settings.DefaultPageSettings.PaperSize.Width <= 400;
            }
            catch { info.Tape = TapeName.IsMatch(name); }
            return info;
        }
        finally { ClosePrinter(h); }
    }

    // Tape printers take the ESC/POS bytes as a RAW spool job.
    static void SendRaw(string printer, string title, byte[] bytes)
    {
        // Win32Exception with no arguments picks up the last spooler error; Print catches it.
        if (!OpenPrinter(printer, out nint h, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            // The RAW datatype passes the bytes to the printer without driver rendering.
            var doc = new DOC_INFO_1 { pDocName = title, pDatatype = "RAW" };
            if (StartDocPrinter(h, 1, ref doc) == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(h)) throw new Win32Exception();
                // A partial write also counts as failure.
                if (!WritePrinter(h, bytes, bytes.Length, out int written) || written != bytes.Length) throw new Win32Exception();
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Read once when the class is first used, so changing the variable later has no effect.
    /// </summary>
    static readonly string? DumpDir = Environment.GetEnvironmentVariable("GALVARIA_PRINT_DIR");
    static int dumpNo;
    /// <summary>
    /// Matches substrings anywhere in the name, ignoring case, so any name containing 80 or 58 also
    /// counts.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex TapeName = new(@"XP-|POS|receipt|thermal|чек|80|58",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

public static class J
{
    /// <summary>
    /// Shared by every Obj call on a non-dictionary value, so callers must only read from what Obj
    /// returns.
    /// </summary>
    static readonly Dictionary<string, object?> Empty = new();

    public static Dictionary<string, object?> Obj(object? o) => o as Dictionary<string, object?> ?? Empty;

    public static IEnumerable<object?> Arr(object? o)
    {
        // Strings are excluded because they would otherwise enumerate as characters; null elements
        // are dropped, and a value that isn't a sequence yields nothing.
        if (o is System.Collections.IEnumerable e and not string)
            foreach (object? x in e) if (x is not null) yield return x;
    }

    public static object? Get(this Dictionary<string, object?> d, string key) => d.TryGetValue(key, out var v) ? v : null;

    public static string Str(this Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) && v is not null ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";

    public static long Num(this Dictionary<string, object?> d, string key)
    {
        if (!d.TryGetValue(key, out var v) || v is null) return 0;
        // Rounds to the nearest whole number with midpoints going to even, so 12.5 gives 12 and
        // 13.5 gives 14. Unconvertible values give 0.
        try { return (long)Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
        catch { return 0; }
    }

    /// <summary>
    /// Only a boxed true counts; the string "true" or the number 1 gives false.
    /// </summary>
    public static bool Bool(this Dictionary<string, object?> d, string key) => Get(d, key) is true;

    public static DateTime Time(this Dictionary<string, object?> d, string key) =>
        DateTimeOffset.TryParse(Str(d, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.UtcDateTime : default;
}

public class Branch
{
    public string Id = "", Name = "", City = "", Address = "", Status = "", Kind = "";

    public static Branch From(object? o)
    {
        var d = J.Obj(o);
        return new Branch { Id = d.Str("id"), Name = d.Str("name"), City = d.Str("city"), Address = d.Str("address"), Status = d.Str("status"), Kind = d.Str("kind") };
    }
}

public class User
{
    public string Id = "", Name = "", Phone = "", Role = "";
    public Branch? Venue;

    // an owner may run several shops
    public List<Branch> Branches = new();
    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    public bool IsOwner => Role == "owner";

    public static User From(object? o)
    {
        var d = J.Obj(o);
        return new User { Id = d.Str("id"), Name = d.Str("name"), Phone = d.Str("phone"), Role = d.Str("role"),
            Venue = d.Get("venue") is Dictionary<string, object?> v ? Branch.From(v) : null,
            Branches = J.Arr(d.Get("branches")).Select(Branch.From).ToList() };
    }
}

public class Order
{
    public string Id = "", Code = "", Status = "", OfferTitle = "", CustomerName = "", CustomerPhone = "";
    public long Quantity, UnitPrice, Total, LateMin;
    public DateTime PickupFrom, PickupTo, LateUntil;

    public static Order From(object? o)
    {
        var d = J.Obj(o);
        return new Order { Id = d.Str("id"), Code = d.Str("code"), Status = d.Str("status"), OfferTitle = d.Str("offer_title"),
            CustomerName = d.Str("customer_name").Trim(), CustomerPhone = d.Str("customer_phone"), Quantity = d.Num("quantity"),
            UnitPrice = d.Num("unit_price"), Total = d.Num("total"), PickupFrom = d.Time("pickup_from"), PickupTo = d.Time("pickup_to"),
            LateUntil = d.Time("late_until"), LateMin = d.Num("late_min") };
    }
}
