using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Multi-vendor GPU readings. One entry per adapter, with whichever of utilisation/temp/
/// power/VRAM/fan/clock the vendor tool can supply. Discrete cards beat the shared iGPU,
/// and a GPU is reported once even when several channels see it.
/// </summary>
internal static partial class Gpus
{
    private const double GiB = 1024.0 * 1024 * 1024;

    /// <summary>Merge several sources into one entry per GPU, matched by name.</summary>
    public static List<GpuInfo> Compose(params IReadOnlyList<GpuInfo>?[] sources)
    {
        // Later sources only fill gaps in earlier ones, so pass the preferred source first.
        var merged = new List<GpuInfo>();
        foreach (var src in sources)
        {
            if (src is null) continue;
            // Indices this source has already matched or added. Without this, two identical cards
            // in one source would collapse into a single entry instead of staying as two.
            var usedThisSource = new HashSet<int>();
            foreach (var g in src)
            {
                var key = Key(g.Name);
                var idx = -1;
                // Takes the first unused entry with the same key, so the second identical card
                // from a later source pairs with the second entry rather than the first.
                for (var i = 0; i < merged.Count && idx < 0; i++)
                    if (!usedThisSource.Contains(i) && Key(merged[i].Name) == key) idx = i;
                // A card with no match is new. Marking it used stops a same-named card later in
                // this source from merging into it.
                if (idx < 0) { merged.Add(g); usedThisSource.Add(merged.Count - 1); continue; }
                merged[idx] = Merge(merged[idx], g);
                usedThisSource.Add(idx);
            }
        }
        // Integrated false sorts before true, then larger VRAM first, with a missing total counted
        // as 0. The original index breaks ties so equal cards keep their arrival order.
        return merged
            .Select((g, i) => (g, i))
            .OrderBy(t => t.g.Integrated)                        // discrete first
            .ThenByDescending(t => t.g.VramTotal ?? 0)           // then more memory
            .ThenBy(t => t.i)                                     // stable
            .Select(t => t.g)
            .ToList();
    }

    /// <summary>Fill a's gaps from b; a's reading wins on conflict.</summary>
    public static GpuInfo Merge(GpuInfo a, GpuInfo b) => a with
    {
        Util = a.Util ?? b.Util,
        Temp = a.Temp ?? b.Temp,
        Power = a.Power ?? b.Power,
        PowerLimit = a.PowerLimit ?? b.PowerLimit,
        VramUsed = a.VramUsed ?? b.VramUsed,
        VramTotal = a.VramTotal ?? b.VramTotal,
        Fan = a.Fan ?? b.Fan,
        Clock = a.Clock ?? b.Clock,
        Vendor = a.Vendor ?? b.Vendor,
        Source = a.Source is null ? b.Source : (b.Source is null || a.Source.Contains(b.Source) ? a.Source : a.Source + "+" + b.Source),
        Integrated = a.Integrated || (b.Integrated && b.Source == "windows"),
        HotSpot = a.HotSpot ?? b.HotSpot,
        MemTemp = a.MemTemp ?? b.MemTemp,
        MemClock = a.MemClock ?? b.MemClock,
        SharedUsed = a.SharedUsed ?? b.SharedUsed,
        SharedTotal = a.SharedTotal ?? b.SharedTotal,
        PowerPct = a.PowerPct ?? b.PowerPct,
        FanRpm = a.FanRpm ?? b.FanRpm,
        TempMax = a.TempMax ?? b.TempMax,
        Driver = a.Driver ?? b.Driver,
    };

    /// <summary>The driver's temperature limit from a raw value in whole or tenth degrees;
    /// a real limit is 50-150 C, anything else gives null.</summary>
    public static double? TempMaxFromCaps(uint raw) => raw switch
    {
        >= 500 and <= 1500 => raw / 10.0,
        >= 50 and <= 150 => raw,
        _ => null,
    };

    /// <summary>Lowercase alphanumerics only, so "NVIDIA GeForce RTX 3080" matches "NVIDIA GeForce RTX™ 3080".</summary>
    public static string Key(string name) => NonAlnum().Replace(name.ToLowerInvariant().Replace("(tm)", "").Replace("(r)", ""), "");

    /// <summary>Vendor from an adapter name, or null.</summary>
    public static string? VendorOf(string name)
    {
        // Checked before AMD and Intel, so a name mentioning NVIDIA is never classed under another
        // vendor.
        if (name.Contains("nvidia", StringComparison.OrdinalIgnoreCase) || name.Contains("geforce", StringComparison.OrdinalIgnoreCase)) return "nvidia";
        // "amd" is a plain substring test, so any name containing those letters counts as AMD.
        if (name.Contains("amd", StringComparison.OrdinalIgnoreCase) || name.Contains("radeon", StringComparison.OrdinalIgnoreCase)) return "amd";
        if (name.Contains("intel", StringComparison.OrdinalIgnoreCase)) return "intel";
        return null;
    }

    /// <summary>PCI vendor id to our vendor name.</summary>
    public static string? VendorOf(uint pciVendor) => pciVendor switch
    {
        0x10de => "nvidia",
        0x1002 or 0x1022 => "amd",
        0x8086 => "intel",
        0x106b => "apple",
        0x5143 => "qualcomm",
        _ => null,
    };

    /// <summary>Name heuristic for a shared iGPU when nothing else says.</summary>
    public static bool LooksIntegrated(string name)
    {
        // An Intel name is integrated unless it carries an Arc A/B model number.
        if (name.Contains("intel", StringComparison.OrdinalIgnoreCase)) return !IntelDiscrete().IsMatch(name);
        // AMD needs both signals: the name ends in "Graphics" and has no discrete model mark, as
        // in the APU name "AMD Radeon Graphics".
        if (name.Contains("radeon", StringComparison.OrdinalIgnoreCase) || name.StartsWith("AMD", StringComparison.OrdinalIgnoreCase))
            return name.TrimEnd().EndsWith("Graphics", StringComparison.OrdinalIgnoreCase) && !AmdDiscrete().IsMatch(name);
        return false;
    }

    /// <summary>nvidia-smi CSV line keyed by index; memory arrives in MiB.
    /// [N/A] fields become null rather than failing the line.</summary>
    public static (int Index, GpuInfo Gpu)? ParseNvidiaLine(string line, IReadOnlyDictionary<int, (string Name, string? Driver)> names)
    {
        // Every field is parsed as a number. Text such as "[N/A]" becomes null instead of
        // rejecting the line.
        var v = line.Split(',').Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null).ToArray();
        // At least 9 fields are needed. A missing or negative index drops the line, because the
        // index keys the name lookup and the caller.
        if (v.Length < 9 || v[0] is not { } idx || idx < 0) return null;
        // A card whose index has no names line gets a generic name and no driver.
        var (devName, driver) = names.TryGetValue((int)idx, out var n) ? n : ("NVIDIA GPU", null);
        // Memory arrives in MiB and is stored in GiB: 8192 / 1024 = 8. An optional tenth field
        // fills the memory clock.
        return ((int)idx, new GpuInfo(devName, v[1], v[2], v[3], v[4], v[5] / 1024, v[6] / 1024, v[7], v[8],
            "nvidia", "nvidia-smi", false, null, null, v.Length > 9 ? v[9] : null, null, null, null, null, null, driver));
    }

    /// <summary>nvidia-smi "index, name, driver_version" lines, keyed by index.</summary>
    public static Dictionary<int, (string Name, string? Driver)> ParseNvidiaNames(string text)
    {
        var names = new Dictionary<int, (string, string?)>();
        foreach (var raw in text.Split('\n'))
        {
            // The first comma ends the index, and the last comma starts the driver, so a name
            // containing commas stays whole.
            var first = raw.IndexOf(',');
            // Lines that do not start with an integer index, such as headers and blank lines, are
            // skipped.
            if (first <= 0 || !int.TryParse(raw[..first].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nvIdx)) continue;
            var last = raw.LastIndexOf(',');
            // With only one comma, everything after it is the name and the driver is empty.
            var name = (last > first ? raw[(first + 1)..last] : raw[(first + 1)..]).Trim();
            if (name.Length == 0) continue;
            var driver = last > first ? raw[(last + 1)..].Trim() : "";
            // A repeated index overwrites the earlier entry. An empty or "[N/A]" driver becomes
            // null.
            names[nvIdx] = (name, driver.Length > 0 && driver != "[N/A]" ? driver : null);
        }
        return names;
    }

    /// <summary>Every GPU hardware node in a LibreHardwareMonitor JSON tree, read straight from the JsonElement.</summary>
    public static List<GpuInfo> ParseLhm(JsonElement root)
    {
        var gpus = new List<GpuInfo>();
        ParseLhmChild(root, gpus);
        return gpus;
    }

    /// <summary>ParseLhm's recursion for a node.</summary>
    private static void ParseLhmChild(JsonElement node, List<GpuInfo> gpus)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var vendor = LhmGpuVendor(node);
            // A GPU node is read whole and not descended into, so its own sensors never count as
            // further cards.
            if (vendor is not null && Str(node, "Text") is { Length: > 0 } name)
            {
                gpus.Add(LhmGpu(node, name, vendor));
                return;
            }
            // Any other object is searched through its children. Non-object values end the walk.
            if (node.TryGetProperty("Children", out var kids) && kids.ValueKind == JsonValueKind.Array)
                foreach (var child in kids.EnumerateArray()) ParseLhmChild(child, gpus);
        }
    }

    /// <summary>LHM hardware node to a GPU vendor, or null for anything that is not one.</summary>
    private static string? LhmGpuVendor(JsonElement node)
    {
        // A HardwareId decides on its own. A non-GPU id returns null without consulting the image.
        if (Str(node, "HardwareId") is { } hardware)
        {
            if (hardware.StartsWith("/gpu-nvidia", StringComparison.Ordinal)) return "nvidia";
            if (hardware.StartsWith("/gpu-amd", StringComparison.Ordinal) || hardware.StartsWith("/atigpu", StringComparison.Ordinal)) return "amd";
            if (hardware.StartsWith("/gpu-intel", StringComparison.Ordinal)) return "intel";
            // /gpu-generic and any future id: vendor from the name, else keep it as a plain GPU
            if (hardware.StartsWith("/gpu", StringComparison.Ordinal)) return VendorOf(Str(node, "Text") ?? "") ?? "gpu";
            return null;
        }
        // Sensor nodes carry a SensorId and are never hardware, even if they share an image.
        if (Str(node, "SensorId") is not null) return null;
        // Older trees have no HardwareId, so the vendor icon path is the only hint left.
        return Str(node, "ImageURL") switch
        {
            { } u when u.EndsWith("/nvidia.png", StringComparison.Ordinal) => "nvidia",
            { } u when u.EndsWith("/ati.png", StringComparison.Ordinal) => "amd",
            { } u when u.EndsWith("/intel.png", StringComparison.Ordinal) => "intel",
            _ => null,
        };
    }

    /// <summary>
    /// One GPU from its LHM hardware node; each field takes the first sensor that matches
    /// one of its names, in order.
    /// </summary>
    private static GpuInfo LhmGpu(JsonElement hw, string name, string vendor)
    {
        // (name, kind, value) for every sensor, so one field can fall through to another
        var sensors = new List<LhmSensor>();
        // One walk over the node feeds every field. Pick then chooses by kind and name.
        CollectLhmSensors(hw, null, sensors);
        // Names are tried in the order given, and the first one with a matching sensor wins. This
        // gives the preferred sensor precedence over fallbacks, e.g. "GPU Package" over "GPU Core"
        // for power.
        double? Pick(string kind, params string[] names) =>
            names.Select(n => sensors.FirstOrDefault(s => s.Kind == kind && s.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(s => s is not null)?.Value;

        // Matched by prefix so numbered fans ("GPU Fan 1") count. Only the first fan is taken.
        double? fanRpm = sensors.FirstOrDefault(s => s.Kind == "rpm" && s.Name.StartsWith("GPU Fan", StringComparison.OrdinalIgnoreCase))?.Value;
        // the hardware id marks an integrated GPU; otherwise fall back to the name
        var integrated = (Str(hw, "HardwareId")?.Contains("integrated", StringComparison.Ordinal) ?? false) || LooksIntegrated(name);
        // Argument order must follow the GpuInfo positional constructor. Power limit, power
        // percent, max temperature and driver are not available from this tree.
        return new GpuInfo(name,
            Pick("load", "GPU Core"),
            Pick("temp", "GPU Core"),
            Pick("power", "GPU Package", "GPU Total", "GPU Power", "GPU PPT", "GPU Core"),
            null,
            Pick("data", "GPU Memory Used", "D3D Dedicated Memory Used"),
            Pick("data", "GPU Memory Total", "D3D Dedicated Memory Total"),
            Pick("control", "GPU Fan"),
            Pick("clock", "GPU Core"),
            vendor, "lhm", integrated,
            Pick("temp", "GPU Hot Spot"),
            Pick("temp", "GPU Memory"),
            Pick("clock", "GPU Memory"),
            Pick("data", "D3D Shared Memory Used"),
            Pick("data", "D3D Shared Memory Total"),
            null,
            fanRpm,
            null,
            null);
    }

    /// <summary>"9.5 W", "4 GB", "48 °C", "61 %", "820 MHz" to (kind, value in kind's unit); data in GiB.</summary>
    internal static (string Kind, double Value)? ParseLhmValue(string value, string typeOrGroup)
    {
        var m = LhmValue().Match(value);
        // A comma decimal is accepted: "9,5 W" reads as 9.5.
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        var unit = m.Groups[2].Value;
        // "%" means fan duty only inside a control group. Everywhere else it is load.
        var control = typeOrGroup is "Control" or "Controls";
        return unit switch
        {
            "°C" => ("temp", v),
            "°F" => ("temp", Math.Round((v - 32) / 1.8, 1)),
            "%" => (control ? "control" : "load", v),
            "MHz" => ("clock", v),
            "GHz" => ("clock", v * 1000),
            "W" => ("power", v),
            "RPM" => ("rpm", v),
            "B" => ("data", v / GiB),
            "KB" => ("data", v / (1024.0 * 1024)),
            "MB" => ("data", Math.Round(v / 1024, 3)),
            "GB" => ("data", v),
            "TB" => ("data", v * 1024),
            _ => null,
        };
    }

    /// <summary>String member of a LHM node, or null.</summary>
    private static string? Str(JsonElement node, string key) =>
        node.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// One LHM sensor: its name, kind (temp, load, clock, power, data, rpm, control) and value.
    /// </summary>
    private sealed record LhmSensor(string Name, string Kind, double Value);

    /// <summary>
    /// Every datum under a node, labelled with its group (the Text of the node whose
    /// children it is) for when the sensor has no Type. One walk feeds every field of a card.
    /// </summary>
    private static void CollectLhmSensors(JsonElement node, string? group, List<LhmSensor> sensors)
    {
        // A node with a non-empty Children array is a group: its Text labels the leaves below it.
        // An empty array is treated as a leaf.
        if (node.TryGetProperty("Children", out var kidsEl) && kidsEl.ValueKind == JsonValueKind.Array && kidsEl.GetArrayLength() > 0)
        {
            var name = Str(node, "Text");
            foreach (var child in kidsEl.EnumerateArray()) CollectLhmSensors(child, name, sensors);
            return;
        }
        if (Str(node, "Text") is not { } text || Str(node, "Value") is not { } raw) return;
        // The sensor's own Type beats the group label. An empty string means neither is known.
        if (ParseLhmValue(raw, Str(node, "Type") ?? group ?? "") is { } parsed)
            sensors.Add(new LhmSensor(text, parsed.Kind, parsed.Value));
    }

    /// <summary>Every AMD and Intel DRM card from sysfs, in card order.</summary>
    public static List<GpuInfo> ReadSysfs(string drmRoot = "/sys/class/drm", string? pciIds = null, string procRoot = "/proc", DrmUsage? usage = null)
    {
        var gpus = new List<GpuInfo>();
        // A missing drm directory, as on non-Linux systems, yields an empty list rather than an
        // error.
        if (!Directory.Exists(drmRoot)) return gpus;
        var intelSlots = new List<(int Slot, string Pci)>();
        // Only cardN entries are read. Connector directories like card0-DP-1 fail the pattern.
        foreach (var dir in Directory.GetDirectories(drmRoot).Where(d => CardDir().IsMatch(Path.GetFileName(d))).Order(StringComparer.Ordinal))
        {
            // A failing card is skipped while the rest of the scan continues.
            try
            {
                var dev = Path.Combine(dir, "device");
                if (Hex(Read(dev, "vendor")) is not { } vendorId) continue;
                var vendor = VendorOf(vendorId);
                // Only AMD and Intel are read here.
                if (vendor is not ("amd" or "intel")) continue;
                // The first hwmon directory in ordinal order supplies power, fan and temperatures.
                // With none, those fields become null.
                var hw = Directory.Exists(Path.Combine(dev, "hwmon")) ? Directory.GetDirectories(Path.Combine(dev, "hwmon")).Order(StringComparer.Ordinal).FirstOrDefault() : null;
                var deviceId = Hex(Read(dev, "device")) ?? 0;
                // Name precedence: the driver's product_name, then the pci.ids entry, then a
                // generic vendor label.
                var name = Read(dev, "product_name") is { Length: > 0 } nm ? nm : PciName(vendorId, deviceId, pciIds) ?? (vendor == "amd" ? "AMD GPU" : "Intel GPU");
                // id db names lack the vendor: "Radeon RX 9070/9070 XT" -> "AMD Radeon RX 9070/9070 XT"
                if (vendor == "amd" && !name.Contains("AMD", StringComparison.OrdinalIgnoreCase)) name = "AMD " + name;
                // Same prefixing for Intel, so Key matches names from the other sources.
                if (vendor == "intel" && !name.Contains("Intel", StringComparison.OrdinalIgnoreCase)) name = "Intel " + name;
                var vramTotal = Num(dev, "mem_info_vram_total");
                var temps = HwmonTemps(hw);
                // Prefer the labelled sensor, else the bare tempN key.
                double? Temp(string label, int index) => temps.TryGetValue(label, out var t) ? t : temps.TryGetValue("temp" + index, out var u) ? u : null;
                // hwmon reports microwatts: 45000000 becomes 45.0 W. The average reading is
                // preferred over the instantaneous one.
                double? power = Num(hw, "power1_average") ?? Num(hw, "power1_input");
                double? powerCap = Num(hw, "power1_cap");
                double? fanMax = Num(hw, "fan1_max");
                double? fan = Num(hw, "fan1_input");
                // AMD: the active SCLK level; Intel: i915's gt_cur_freq_mhz on the card, else xe's per-tile cur_freq
                double? clock = vendor == "amd"
                    ? DpmCurrent(Read(dev, "pp_dpm_sclk"))
                    : Num(dir, "gt_cur_freq_mhz") ?? Num(dev, Path.Combine("tile0", "gt0", "freq0", "cur_freq"));
                // Only amdgpu exports gpu_busy_percent. Intel cards are filled in below.
                var util = Num(dev, "gpu_busy_percent");
                // Fan percent is rpm over max, e.g. 1200 / 3000 gives 40. The critical temperature
                // is in millidegrees.
                gpus.Add(new GpuInfo(name, util,
                    Temp("edge", 1),
                    power is { } pw ? Math.Round(pw / 1e6, 1) : null,
                    powerCap is { } pc and > 0 ? Math.Round(pc / 1e6) : null,
                    Num(dev, "mem_info_vram_used") is { } used ? used / GiB : null,
                    vramTotal is { } tot ? tot / GiB : null,
                    fanMax is { } max and > 0 && fan is { } rpm ? Math.Round(100 * rpm / max) : null,
                    clock, vendor, "sysfs",
                    // AMD iGPU: a VRAM carve-out below 4 GiB and no discrete model in the name;
                    // Intel: no Arc or DG2 in the name
                    vendor == "amd"
                        ? vramTotal is < 4 * GiB && !AmdDiscrete().IsMatch(name)
                        : !IntelDiscrete().IsMatch(name) && !name.Contains("DG2"),
                    temps.TryGetValue("junction", out var junc) ? junc : null,
                    temps.TryGetValue("mem", out var mem) ? mem : null,
                    vendor == "amd" ? DpmCurrent(Read(dev, "pp_dpm_mclk")) : null,
                    Num(dev, "mem_info_gtt_used") is { } gu ? gu / GiB : null,
                    Num(dev, "mem_info_gtt_total") is { } gt ? gt / GiB : null,
                    null, fan,
                    Num(hw, "temp1_crit") is { } crit and > 0 ? crit / 1000 : null,
                    null));
                // The card was just added, so Count - 1 is its index in gpus.
                if (util is null && vendor == "intel" && PciAddress(dev) is { } pci)
                    intelSlots.Add((gpus.Count - 1, pci));
            }
            catch (IOException) { }                    // device ripped away mid-scan
            catch (UnauthorizedAccessException) { }    // same, permission flavour
        }

        // Intel exports no gpu_busy_percent; sample its busy time per PCI address instead
        if (intelSlots.Count > 0)
        {
            // All Intel cards are sampled in one call, keyed by PCI address.
            var busy = (usage ?? IntelUsage).Sample(procRoot, intelSlots.Select(c => c.Pci).ToList());
            foreach (var (slot, pci) in intelSlots)
                if (busy.TryGetValue(pci, out var u)) gpus[slot] = gpus[slot] with { Util = u };
        }
        return gpus;
    }

    /// <summary>Lowercased PCI slot address of a DRM device, or null.</summary>
    internal static string? PciAddress(string dev)
    {
        // uevent's slot first, else the name the device link points at
        foreach (var line in (Read(dev, "uevent") ?? "").Split('\n'))
            if (line.StartsWith("PCI_SLOT_NAME=", StringComparison.Ordinal) &&
                line["PCI_SLOT_NAME=".Length..].Trim() is var s && PciSlot().IsMatch(s))
                return s.ToLowerInvariant();
        // Reached only when uevent has no valid PCI_SLOT_NAME.
        try
        {
            // The device entry is a link whose last path segment is the PCI slot, such as
            // 0000:03:00.0.
            var target = new DirectoryInfo(dev).LinkTarget?.TrimEnd('/');
            var slot = target is null ? null : Path.GetFileName(target);
            return slot is not null && PciSlot().IsMatch(slot) ? slot.ToLowerInvariant() : null;
        }
        catch (IOException) { return null; }              // device ripped away mid-scan
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>tempN_input in °C keyed by tempN_label (lowercased) with the bare sensor name
    /// as a second key, so unlabelled sensors still resolve.</summary>
    private static Dictionary<string, double> HwmonTemps(string? hw)
    {
        var map = new Dictionary<string, double>();
        if (hw is null) return map;
        for (var i = 1; i <= 8; i++)
            if (Num(hw, "temp" + i + "_input") is { } raw)
            {
                // millidegrees: 48500 becomes 48.5 °C. The key is the lowercased label, or tempN
                // when there is no label.
                map[(Read(hw, "temp" + i + "_label") ?? ("temp" + i)).ToLowerInvariant()] = Math.Round(raw / 1000, 1);
                // TryAdd keeps a tempN key that is already there, so a label of "tempN" is not
                // overwritten twice.
                map.TryAdd("temp" + i, Math.Round(raw / 1000, 1));
            }
        return map;
    }

    /// <summary>SMU current clock from an amdgpu pp_dpm_mclk/pp_dpm_sclk listing: "0: 96Mhz",
    /// ..., "3: 1000Mhz *" with * on the active level.</summary>
    internal static double? DpmCurrent(string? text)
    {
        if (text is null) return null;
        foreach (var line in text.Split('\n'))
        {
            // Only the level marked with * is the active one.
            if (!line.TrimEnd().EndsWith('*')) continue;
            var m = DpmLine().Match(line);
            // The regex captures digits only, so Parse cannot fail here.
            if (m.Success) return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        return null;
    }

    /// <summary>
    /// PCI id db (usr/share/hwdata/pci.ids) name for a vendor:device pair, or null. The human
    /// part of the name is the bracketed part of the device line; everything before it is the
    /// SKU codename ("Navi 48 [Radeon RX 9070/9070 XT]", "TU104 [GeForce RTX 2080 SUPER]").
    /// </summary>
    internal static string? PciName(uint vendor, uint device, string? pciIds)
    {
        // The first database that exists among the usual locations is used.
        pciIds ??= new[] { "/usr/share/hwdata/pci.ids", "/usr/share/misc/pci.ids", "/usr/share/pci.ids" }.FirstOrDefault(File.Exists);
        if (pciIds is null || !File.Exists(pciIds)) return null;
        // Keyed by path as well, so a different database gets its own answers. Null results are
        // cached too.
        return PciNames.GetOrAdd((pciIds, vendor, device), k => LookUpPciName(k.Item2, k.Item3, k.Item1));
    }

    /// <summary>One uncached PciName lookup against an existing database file.</summary>
    private static string? LookUpPciName(uint vendor, uint device, string pciIds)
    {
        var v = vendor.ToString("x4", CultureInfo.InvariantCulture);
        var d = device.ToString("x4", CultureInfo.InvariantCulture);
        var inVendor = false;
        foreach (var line in File.ReadLines(pciIds))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            // Vendor entries are contiguous, so leaving our vendor's block ends the search early.
            if (line[0] != '\t') { if (inVendor) return null; inVendor = line.StartsWith(v + "  ", StringComparison.OrdinalIgnoreCase); continue; }
            // device lines of other vendors and subsystem lines are skipped
            if (!inVendor || line.Length <= 6 || line[1] == '\t') continue;
            // Columns 1 to 4 hold the device id.
            if (!line.AsSpan(1, 4).Equals(d, StringComparison.OrdinalIgnoreCase)) continue;
            // the bracketed product name when there is one, else the whole name
            var rest = line[5..].Trim();
            var m = Bracket().Match(rest);
            return m.Success ? m.Groups[1].Value : rest;
        }
        return null;
    }

    private static string? Read(string? dir, string file)
    {
        if (dir is null) return null;
        var p = Path.Combine(dir, file);
        try { return File.Exists(p) ? File.ReadAllText(p).Trim() : null; }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }  // vanished card
    }

    /// <summary>
    /// Missing, unreadable or non-numeric files all give null.
    /// </summary>
    private static double? Num(string? dir, string file) => double.TryParse(Read(dir, file), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Hex number with or without a 0x prefix, or null.</summary>
    private static uint? Hex(string? s) => s is not null && uint.TryParse(s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : null;

    [GeneratedRegex("[^a-z0-9]")]
    private static partial Regex NonAlnum();

    private static readonly DrmUsage IntelUsage = new(null, 30);

    /// <summary>pci.ids names by pair, memoized: the file is hundreds of KB and the answer is
    /// fixed for the life of the process.</summary>
    private static readonly ConcurrentDictionary<(string, uint, uint), string?> PciNames = new();

    [GeneratedRegex(@"Arc(?:\(TM\)|™)?\s+(?:Pro\s+)?[AB]\d{2,3}", RegexOptions.IgnoreCase)]
    private static partial Regex IntelDiscrete();
    /// <summary>Radeon RX discrete marks (RX 6950 XT, RX 9070...); the bare name "Radeon Graphics" is the APU.</summary>
    [GeneratedRegex(@"\bRX\s+\d{3,4}|\bPro\s+W\d|\bW\d{4}", RegexOptions.IgnoreCase)]
    private static partial Regex AmdDiscrete();

    /// <summary>LHM value text, number then unit: "9.5 W", "48 °C", "61 %".</summary>
    [GeneratedRegex(@"^\s*(-?\d+(?:[.,]\d+)?)\s*(°C|°F|%|MHz|GHz|W|RPM|B|KB|MB|GB|TB)\s*$")]
    private static partial Regex LhmValue();

    /// <summary>
    /// Anchored, so "card0-DP-1" is excluded.
    /// </summary>
    [GeneratedRegex(@"^card\d+$")]
    private static partial Regex CardDir();
    /// <summary>pp_dpm_mclk/pp_dpm_sclk line "1: 1000Mhz *"</summary>
    [GeneratedRegex(@"^\s*\d+:\s*(\d+)\s*[Mm][Hh]z")]
    private static partial Regex DpmLine();

    /// <summary>the bracketed marketing name in a pci.ids device line</summary>
    [GeneratedRegex(@"\[([^\]]+)\]")]
    private static partial Regex Bracket();

    /// <summary>
    /// Domain:bus:device.function. The domain has at least four hex digits.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{4,}:[0-9a-fA-F]{2}:[0-9a-fA-F]{2}\.[0-7]$")]
    private static partial Regex PciSlot();
}
