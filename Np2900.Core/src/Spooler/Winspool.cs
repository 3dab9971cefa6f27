/*
 * Wraps the spooler through P/Invoke. Each public method opens a printer or monitor handle with
 * only the access it needs, makes a call or a size-probe-then-fill pair, and closes the handle in
 * a finally. Queue settings go through WithInfo, which reads PRINTER_INFO_2 into an unmanaged
 * buffer and passes it to a delegate; SetPort and Rename change one field and write it back
 * through Set. Ports are added and removed through the Local Port monitor's XcvData, and API
 * failures become Win32Exception via Error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Np2900.Core.Spooler;

/// <summary>The Windows print spooler (winspool.drv): the app's queues, their local ports, and
/// the document a queue is printing. A call that fails raises a
/// <see cref="Win32Exception"/> with the Windows error.</summary>
[SupportedOSPlatform("windows")]
public static class Winspool
{
    private const int PRINTER_ACCESS_USE = 0x8;
    private const int PRINTER_ALL_ACCESS = 0x000F000C;
    private const int SERVER_ACCESS_ADMINISTER = 0x1;
    private const uint JOB_STATUS_PRINTING = 0x10;
    /// <summary>
    /// AddLocalPort passes this to Xcv as an accepted status, so adding a port that is already
    /// there counts as success.
    /// </summary>
    private const int ERROR_ALREADY_EXISTS = 183;

    /// <summary>The document name of the job <paramref name="queue"/> is printing, or of its first
    /// job; null when it has none.</summary>
    public static string? CurrentDocumentName(string queue)
    {
        // Opening with use rights only; any failure to open gives null rather than an exception.
        if (!OpenPrinter(queue, out var h, new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_USE }))
            return null;
        try
        {
            // Probe with no buffer: it only reports the byte size, so its false return is ignored.
            // The query covers positions 0 to 63 at level 1, so at most 64 jobs are looked at;
            // needed 0 means there is nothing to list.
            EnumJobs(h, 0, 64, 1, IntPtr.Zero, 0, out int needed, out _);
            if (needed == 0) return null;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // count is the number of JOB_INFO_1 records actually written into the buffer.
                if (!EnumJobs(h, 0, 64, 1, buffer, needed, out _, out int count))
                    throw Error("EnumJobs " + queue);
                int size = Marshal.SizeOf<JOB_INFO_1>();
                string? first = null;
                for (int i = 0; i < count; i++)
                {
                    // Records lie back to back with a stride of Marshal.SizeOf. PtrToStructure
                    // copies pDocument into a managed string, so the name outlives FreeHGlobal.
                    // For example, queued "A" then printing "B" gives "B"; with nothing printing
                    // it gives "A".
                    var job = Marshal.PtrToStructure<JOB_INFO_1>(buffer + i * size);
                    if ((job.Status & JOB_STATUS_PRINTING) != 0) return job.pDocument;
                    first ??= job.pDocument;
                }
                return first;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>Adds a Local Port (here: a pipe path); one already there is left alone.</summary>
    public static void AddLocalPort(string port) => Xcv("AddPort", port, ERROR_ALREADY_EXISTS);

    public static void DeleteLocalPort(string port) => Xcv("DeletePort", port, 0);

    private static void Xcv(string command, string port, int alsoFine)
    {
        // The monitor handle is opened with the right to administer the server; failing to open it
        // throws.
        if (!OpenPrinter(",XcvMonitor Local Port", out var h, new PRINTER_DEFAULTS { DesiredAccess = SERVER_ACCESS_ADMINISTER }))
            throw Error("the Local Port monitor");
        try
        {
            // The port name goes as UTF-16 with its terminating null counted in the byte length:
            // "\\.\pipe\NP2900-1" is 17 characters plus the null, so 36 bytes.
            var data = System.Text.Encoding.Unicode.GetBytes(port + "\0");
            // There are two error channels: false means the call itself failed (reported through
            // the last Win32 error), and status is the monitor's own result for the command.
            // DeletePort passes 0, so only status 0 is accepted there.
            if (!XcvData(h, command, data, data.Length, IntPtr.Zero, 0, out _, out int status))
                throw Error($"{command} {port}");
            if (status != 0 && status != alsoFine)
                throw new Win32Exception(status, $"{command} {port}");
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Any failure to open reads as false, not only a missing queue.
    /// </summary>
    public static bool PrinterExists(string queue)
    {
        if (!OpenPrinter(queue, out var h, new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_USE }))
            return false;
        ClosePrinter(h);
        return true;
    }

    public static string? PortOf(string queue) => WithInfo(queue, PRINTER_ACCESS_USE, (_, info) => info.pPortName);

    /// <summary>
    /// The with-expression copies every field read by GetPrinter and changes only the port before
    /// writing it back.
    /// </summary>
    public static void SetPort(string queue, string port) =>
        WithInfo(queue, PRINTER_ALL_ACCESS, (h, info) => Set(h, info with { pPortName = port }, queue));

    public static void Rename(string oldName, string newName) =>
        WithInfo(oldName, PRINTER_ALL_ACCESS, (h, info) => Set(h, info with { pPrinterName = newName }, oldName));

    /// <summary>A queue on <paramref name="port"/> with the driver, printing RAW through winprint.</summary>
    public static void AddPrinter(string queue, string port, string driver, string comment)
    {
        // Fields not set here stay null or zero in the structure handed to AddPrinter.
        var info = new PRINTER_INFO_2
        {
            pPrinterName = queue,
            pPortName = port,
            pDriverName = driver,
            pComment = comment,
            pPrintProcessor = "winprint",
            pDatatype = "RAW",
        };
        // A null server means the local machine; the returned handle is only needed to be closed,
        // and zero means failure.
        var h = AddPrinter(null, 2, ref info);
        if (h == IntPtr.Zero) throw Error("AddPrinter " + queue);
        ClosePrinter(h);
    }

    public static void DeletePrinterByName(string queue)
    {
        if (!OpenPrinter(queue, out var h, new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS }))
            throw Error("OpenPrinter " + queue);
        try
        {
            if (!DeletePrinter(h)) throw Error("DeletePrinter " + queue);
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Returns 0 only so it can serve as WithInfo's delegate result.
    /// </summary>
    private static int Set(IntPtr h, PRINTER_INFO_2 info, string queue)
    {
        // the security descriptor stays as it is
        info = info with { pSecurityDescriptor = IntPtr.Zero };
        if (!SetPrinter(h, 2, ref info, 0)) throw Error("SetPrinter " + queue);
        return 0;
    }

    /// <summary>Runs <paramref name="use"/> on the queue's PRINTER_INFO_2 while its buffer lives.</summary>
    private static T WithInfo<T>(string queue, int access, Func<IntPtr, PRINTER_INFO_2, T> use)
    {
        if (!OpenPrinter(queue, out var h, new PRINTER_DEFAULTS { DesiredAccess = access }))
            throw Error("OpenPrinter " + queue);
        try
        {
            // Size probe with no buffer; needed 0 means the probe failed, and its error is thrown.
            GetPrinter(h, 2, IntPtr.Zero, 0, out int needed);
            if (needed == 0) throw Error("GetPrinter " + queue);
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(h, 2, buffer, needed, out _)) throw Error("GetPrinter " + queue);
                // pDevMode still points into this buffer, so any SetPrinter call made with the
                // structure has to run inside use, before the buffer is freed.
                return use(h, Marshal.PtrToStructure<PRINTER_INFO_2>(buffer));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Must run straight after the failing call, before anything else can change the last error.
    /// Because it is evaluated inside the throw, it runs before any finally closes the handle. Code
    /// 5 would read "OpenPrinter Q: &lt;system text&gt; (5)".
    /// </summary>
    private static Win32Exception Error(string what)
    {
        int code = Marshal.GetLastWin32Error();
        return new Win32Exception(code, $"{what}: {new Win32Exception(code).Message} ({code})");
    }

    /// <summary>
    /// Passed by reference through in; pDatatype and pDevMode are left null and zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_DEFAULTS
    {
        public string? pDatatype;
        public IntPtr pDevMode;
        public int DesiredAccess;
    }

    /// <summary>
    /// Field order and types must match the native layout, since GetPrinter fills it and SetPrinter
    /// and AddPrinter read it. Being a record struct gives the with-copies used by SetPort and
    /// Rename.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private record struct PRINTER_INFO_2
    {
        public string? pServerName;
        public string? pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        public IntPtr pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// Its marshalled size is the stride between records in CurrentDocumentName, so the layout must
    /// match the native one exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public string? pPrinterName;
        public string? pMachineName;
        public string? pUserName;
        public string? pDocument;
        public string? pDatatype;
        public string? pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    /// <summary>
    /// Eight 16-bit fields; present to keep JOB_INFO_1's size and offsets right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string name, out IntPtr handle, in PRINTER_DEFAULTS defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumJobsW")]
    private static extern bool EnumJobs(IntPtr handle, int firstJob, int noJobs, int level, IntPtr buffer, int size,
        out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetPrinterW")]
    private static extern bool GetPrinter(IntPtr handle, int level, IntPtr buffer, int size, out int needed);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetPrinterW")]
    private static extern bool SetPrinter(IntPtr handle, int level, ref PRINTER_INFO_2 info, int command);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "AddPrinterW")]
    private static extern IntPtr AddPrinter(string? server, int level, ref PRINTER_INFO_2 info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool DeletePrinter(IntPtr handle);

    /// <summary>
    /// Because no EntryPoint is given and CharSet is Unicode, the runtime binds the W-suffixed
    /// export and marshals dataName as UTF-16.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool XcvData(IntPtr handle, string dataName, byte[] input, int inputSize, IntPtr output,
        int outputSize, out int needed, out int status);
}
