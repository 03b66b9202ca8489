/*
 * Gathers per-adapter GPU readings on Windows by pairing two sources that share a LUID string key,
 * formatted as eight hex digits of the high part, an underscore and eight of the low part.
 * Enumerate opens kernel adapter handles and caches static facts for each rendering adapter.
 * Sample reads PDH counter arrays whose instance names embed that LUID, adds live perf data
 * queried through each cached handle, and re-enumerates every five minutes. The adapter handles
 * and the PDH query are owned by the instance until Dispose closes them.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Per-adapter GPU telemetry for Windows: utilization from the GPU Engine counters, dedicated and
/// shared memory use from the GPU Adapter Memory counters, and adapter identity, memory sizes,
/// temperature, memory clock, power and fan speed from D3DKMTQueryAdapterInfo. Driver versions
/// come from the display-class registry.
/// </summary>
internal sealed partial class WindowsGpu : IDisposable
{
    private const double GiB = 1024d * 1024 * 1024;
    private const uint PdhMoreData = 0x800007d2;
    private const uint PdhFmtDouble = 0x0200;
    private const uint PdhFmtNoCap100 = 0x8000;

    [LibraryImport("gdi32.dll")]
    private static partial uint D3DKMTEnumAdapters2(ref EnumAdapters2 e);
    [LibraryImport("gdi32.dll")]
    private static partial uint D3DKMTQueryAdapterInfo(ref QueryAdapterInfo q);
    [LibraryImport("gdi32.dll")]
    private static partial uint D3DKMTCloseAdapter(ref uint h);
    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhOpenQueryW(string? source, nint user, out nint query);
    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);
    [LibraryImport("pdh.dll")]
    private static partial uint PdhCollectQueryData(nint query);
    [LibraryImport("pdh.dll")]
    private static partial uint PdhCloseQuery(nint query);
    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size, ref uint count, nint buffer);

    /// <summary>
    /// Captures the LUID high and low hex parts, the physical adapter index and an optional engine
    /// index, so "luid_0x00000000_0x0000abcd_phys_0_eng_3" yields LUID "00000000_0000abcd", phys
    /// "0" and engine "3".
    /// </summary>
    [GeneratedRegex("luid_0x([0-9a-f]{8})_0x([0-9a-f]{8})_phys_(\\d+)(?:_eng_(\\d+))?", RegexOptions.IgnoreCase)]
    private static partial Regex Instance();

    /// <summary>
    /// Zero means the query could not be opened, and Sample then leaves utilization and memory use
    /// empty; each counter handle is likewise zero when adding it failed, which makes Read return
    /// nothing.
    /// </summary>
    private nint _query;
    private nint _engine, _dedicated, _shared;
    /// <summary>
    /// Set after the first Sample, so counter values are only used from the second call onward,
    /// once PDH has two collections to compute utilization rates from.
    /// </summary>
    private bool _primed;
    private List<Adapter> _adapters = [];
    /// <summary>
    /// TickCount64 in milliseconds of the last enumeration; -1 forces enumeration on the first
    /// Sample.
    /// </summary>
    private long _enumeratedAt = -1;

    private sealed record Adapter(string Luid, uint Handle, string Name, string? Vendor, bool Integrated, double? DedicatedGb, double? SharedGb, string? Driver, double? TempMax, bool HasFan);
    private sealed record Perf(double? Temp, double? MemClock, double? PowerPct, double? FanRpm);

    private struct AdapterInfo
    {
        public uint hAdapter;
        public uint LuidLow;
        public int LuidHigh;
        public uint NumOfSources;
        public int PrecisePresentRegionsPreferred;
    }

    private struct EnumAdapters2
    {
        public uint NumAdapters;
        public nint pAdapters;
    }

    /// <summary>
    /// One entry of the PDH formatted counter array: a pointer to the instance name, the value
    /// status and the value read as a double.
    /// </summary>
    private struct FmtItem
    {
        public nint Name;
        public uint CStatus;
        public double Value;
    }

    private struct QueryAdapterInfo
    {
        public uint hAdapter;
        public int Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    public WindowsGpu()
    {
        if (PdhOpenQueryW(null, 0, out _query) != 0) { _query = 0; return; }
        if (PdhAddEnglishCounterW(_query, @"\GPU Engine(*)\Utilization Percentage", 0, out _engine) != 0) _engine = 0;
        if (PdhAddEnglishCounterW(_query, @"\GPU Adapter Memory(*)\Dedicated Usage", 0, out _dedicated) != 0) _dedicated = 0;
        if (PdhAddEnglishCounterW(_query, @"\GPU Adapter Memory(*)\Shared Usage", 0, out _shared) != 0) _shared = 0;
    }

    public List<GpuInfo> Sample()
    {
        // re-enumerate periodically so a GPU that wasn't ready at startup, or a driver update,
        // doesn't leave the adapter name and version stale for the whole lifetime of the process
        if (_enumeratedAt < 0 || Environment.TickCount64 - _enumeratedAt > 300_000) Enumerate();
        var util = new Dictionary<string, double>();
        var dedicated = new Dictionary<string, double>();
        var shared = new Dictionary<string, double>();
        // Collecting still happens on the first call even though the values are discarded, because
        // it provides the baseline sample for the next one.
        if (_query != 0 && PdhCollectQueryData(_query) == 0 && _primed)
        {
            // engine counters are per process; sum per adapter engine before taking the max
            var perEngine = new Dictionary<string, double>();
            foreach (var (name, v) in Read(_engine))
            {
                var m = Instance().Match(name);
                if (!m.Success) continue;
                // Keying by LUID, physical index and engine index merges every process's share of
                // the same engine, e.g. two processes at 30 and 25 on engine 0 give 55.
                var key = $"{Luid(m)}|{m.Groups[3].Value}|{m.Groups[4].Value}";
                perEngine[key] = perEngine.GetValueOrDefault(key) + v;
            }
            foreach (var (key, v) in perEngine)
            {
                var luid = key[..key.IndexOf('|')];
                // Each engine total is capped at 100, since PdhFmtNoCap100 lets values exceed it,
                // and the adapter reports its busiest engine: engine 0 at 55 and engine 1 at 80
                // give 80.
                util[luid] = Math.Max(util.GetValueOrDefault(luid), Math.Min(100, v));
            }
            foreach (var (name, v) in Read(_dedicated))
            {
                var m = Instance().Match(name);
                // Usage from every physical adapter under one LUID is added together, in bytes,
                // and converted to GiB when building the result.
                if (m.Success) dedicated[Luid(m)] = dedicated.GetValueOrDefault(Luid(m)) + v;
            }
            foreach (var (name, v) in Read(_shared))
            {
                var m = Instance().Match(name);
                if (m.Success) shared[Luid(m)] = shared.GetValueOrDefault(Luid(m)) + v;
            }
        }
        _primed = true;
        var gpus = new List<GpuInfo>();
        foreach (var a in _adapters)
        {
            // Perf data is queried live on every Sample; a failed query yields null temperature,
            // clock, power and fan values for that adapter.
            var p = PerfData(a.Handle);
            gpus.Add(new GpuInfo(
                a.Name,
                util.TryGetValue(a.Luid, out var u) ? Math.Round(u, 1) : null,
                p?.Temp, null, null,
                dedicated.TryGetValue(a.Luid, out var d) ? Math.Round(d / GiB, 2) : null,
                a.DedicatedGb,
                null, null,
                a.Vendor,
                "windows",
                a.Integrated,
                null, null,
                p?.MemClock,
                shared.TryGetValue(a.Luid, out var s) ? Math.Round(s / GiB, 2) : null,
                a.SharedGb,
                p?.PowerPct,
                a.HasFan ? p?.FanRpm : null,
                a.TempMax,
                a.Driver));
        }
        return gpus;
    }

    private void Enumerate()
    {
        // The timestamp is set before the enumeration call, so a failure still waits five minutes
        // before retrying, with no adapters listed in the meantime.
        _enumeratedAt = Environment.TickCount64;
        // Old handles are closed first because the list is rebuilt from fresh handles below.
        CloseAdapters();
        var drivers = DriverVersions();
        // Room for at most 32 adapters; the reported count is clamped to this size before the loop
        // reads the array.
        var infos = new AdapterInfo[32];
        uint n;
        var pinned = GCHandle.Alloc(infos, GCHandleType.Pinned);
        try
        {
            var enumInfo = new EnumAdapters2 { NumAdapters = (uint)infos.Length, pAdapters = pinned.AddrOfPinnedObject() };
            if (D3DKMTEnumAdapters2(ref enumInfo) != 0) return;
            n = Math.Min(enumInfo.NumAdapters, (uint)infos.Length);
        }
        finally { pinned.Free(); }

        for (int i = 0; i < n; i++)
        {
            var info = infos[i];
            // adapter type flags
            var typeBytes = new byte[4];
            // A failed query leaves the buffer zeroed, so the render-supported bit reads as clear
            // and the adapter is skipped below.
            Query(info.hAdapter, 15, typeBytes);
            var adapterType = BinaryPrimitives.ReadUInt32LittleEndian(typeBytes);
            // physical adapter device ids: the vendor id follows the adapter index
            var identifier = new byte[28];
            Query(info.hAdapter, 31, identifier);
            var vendorId = BinaryPrimitives.ReadUInt32LittleEndian(identifier.AsSpan(4));

            // skip the adapters that aren't rendering hardware: software devices,
            // indirect display devices, non-rendering adapters and the Microsoft Basic Render Driver
            bool softwareDevice = (adapterType & 0x4) != 0;
            bool indirectDisplay = (adapterType & 0x40) != 0;
            bool renderSupported = (adapterType & 0x1) != 0;
            if (softwareDevice || indirectDisplay || !renderSupported || vendorId == 0x1414)
            {
                // Skipped adapters are closed at once; only kept adapters have their handles
                // stored, and CloseAdapters releases those later.
                Close(info.hAdapter);
                continue;
            }

            // segment sizes: dedicated video memory at offset 0, shared system memory at offset 16
            var storageInfo = new byte[24];
            bool gotStorage = Query(info.hAdapter, 3, storageInfo) == 0;
            // Both sizes are read even if the query failed, but they are only used when gotStorage
            // is true and the value is above zero.
            var dedicatedVram = BinaryPrimitives.ReadUInt64LittleEndian(storageInfo);
            var systemMem = BinaryPrimitives.ReadUInt64LittleEndian(storageInfo.AsSpan(16));
            // perf data caps: max fan RPM at offset 24, max temperature at offset 28
            var caps = new byte[40];
            bool gotCaps = Query(info.hAdapter, 63, caps) == 0;
            uint maxFanRpm = BinaryPrimitives.ReadUInt32LittleEndian(caps.AsSpan(24));
            double? tempMax = gotCaps ? Gpus.TempMaxFromCaps(BinaryPrimitives.ReadUInt32LittleEndian(caps.AsSpan(28))) : null;
            bool integrated = (adapterType & 0x20) != 0;
            var nameBytes = new byte[2 * 1040]; // adapter registry info, the adapter string comes first
            string name = "GPU";
            if (Query(info.hAdapter, 8, nameBytes) == 0)
            {
                // Only the first 520 bytes, 260 UTF-16 characters, are decoded, cut at the first
                // null and trimmed; an empty result keeps the "GPU" fallback.
                var chars = MemoryMarshal.Cast<byte, char>(nameBytes.AsSpan(..520));
                var z = chars.IndexOf('\0');
                var adapterString = new string(z < 0 ? chars : chars[..z]).Trim();
                if (adapterString.Length > 0) name = adapterString;
            }
            // The LUID is formatted with lowercase hex to match the lowercased regex captures used
            // as keys in Sample.
            _adapters.Add(new Adapter(
                $"{info.LuidHigh:x8}_{info.LuidLow:x8}",
                info.hAdapter,
                name,
                Gpus.VendorOf(vendorId) ?? Gpus.VendorOf(name),
                integrated || Gpus.LooksIntegrated(name),
                gotStorage && dedicatedVram > 0 ? Math.Round(dedicatedVram / GiB, 2) : null,
                gotStorage && systemMem > 0 ? Math.Round(systemMem / GiB, 2) : null,
                drivers.GetValueOrDefault(name),
                tempMax,
                gotCaps && maxFanRpm != 0));
        }
    }

    private static Perf? PerfData(uint handle)
    {
        // adapter perf data: memory frequency in Hz at 8, fan RPM at 48,
        // power in tenths of a percent at 52, temperature in tenths of °C at 56
        var data = new byte[64];
        if (Query(handle, 62, data) != 0) return null;
        var memoryFrequency = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8));
        var fanRpm = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(48));
        var power = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(52));
        var temperature = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56));
        return new Perf(
            temperature is > 0 and < 2000 ? Math.Round(temperature / 10d, 1) : null,
            memoryFrequency > 0 ? Math.Round(memoryFrequency / 1_000_000d) : null,
            power is > 0 and <= 2000 ? Math.Round(power / 10d, 1) : null,
            fanRpm);
    }

    private static Dictionary<string, string> DriverVersions()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cls == null) return map;
            // Only four-digit numeric subkeys are read, which skips the other subkeys under the
            // class key.
            foreach (var n in cls.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsAsciiDigit)))
            {
                using var k = cls.OpenSubKey(n);
                if (k?.GetValue("DriverDesc") is string desc && k.GetValue("DriverVersion") is string ver)
                    map.TryAdd(desc.Trim(), ver);
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return map;
    }

    private static string Luid(System.Text.RegularExpressions.Match m)
        => m.Groups[1].Value.ToLowerInvariant() + "_" + m.Groups[2].Value.ToLowerInvariant();

    private static List<(string Name, double Value)> Read(nint counter)
    {
        var result = new List<(string, double)>();
        if (counter == 0) return result;
        uint size = 0, count = 0;
        // The first call passes a zero size and a null buffer only to learn the required byte
        // count; any result other than PdhMoreData, or a zero size, means there is nothing to
        // read.
        if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100, ref size, ref count, 0) != PdhMoreData || size == 0) return result;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // The second call fills the buffer, and count then holds the number of entries, which
            // are laid out one FmtItem apart.
            if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100, ref size, ref count, buffer) != 0) return result;
            var itemSize = Marshal.SizeOf<FmtItem>();
            for (uint i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<FmtItem>(buffer + (int)(i * itemSize));
                if (item.CStatus <= 1 && item.Name != 0) // only valid or new data carries a usable value
                    result.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return result;
    }

    private static uint Query(uint handle, int type, byte[] data)
    {
        // The buffer is pinned so the native call writes straight into the managed array for the
        // given query type, with its length passed as the data size.
        var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var q = new QueryAdapterInfo { hAdapter = handle, Type = type, pPrivateDriverData = pinned.AddrOfPinnedObject(), PrivateDriverDataSize = (uint)data.Length };
            return D3DKMTQueryAdapterInfo(ref q);
        }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// The handle is passed by reference to a local copy, so the caller's value is not modified.
    /// </summary>
    private static void Close(uint handle) => D3DKMTCloseAdapter(ref handle);

    private void CloseAdapters()
    {
        foreach (var a in _adapters) Close(a.Handle);
        _adapters = [];
    }

    public void Dispose()
    {
        CloseAdapters();
        // Clearing the query afterwards makes a repeated Dispose skip the second close.
        if (_query != 0) PdhCloseQuery(_query);
        _query = 0;
    }
}
