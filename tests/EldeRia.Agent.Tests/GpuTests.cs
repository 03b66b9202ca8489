/*
 * Tests the GPU readers in Gpus and DrmUsage against made-up input: nvidia-smi text, a sensor tree
 * in JSON, and sysfs, pci.ids and fdinfo files that Put writes under the test's temporary folder.
 * Compose and Merge are checked for how readings of one card from several sources are ordered and
 * combined. Load figures come from counter differences between two samples, so those tests take
 * one sample, advance a FakeTimeProvider and rewrite the counters before the next.
 */
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using Xunit;
using ZenreNo.Agent;

namespace EldeRia.Agent.Tests;

public class GpuTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own fresh folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    /// Writes a made-up file below the test's folder.
    private string Put(string path, string text)
    {
        var full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// One i915 client's fdinfo, where renderNs is the render engine's total busy time in
    /// nanoseconds and the video engine stays at 0 ns.
    /// </summary>
    private static string I915(string pdev, string client, long renderNs) =>
        $"pos:\t0\ndrm-driver:\ti915\ndrm-pdev:\t{pdev}\ndrm-client-id:\t{client}\ndrm-engine-render:\t{renderNs} ns\ndrm-engine-capacity-video:\t2\ndrm-engine-video:\t0 ns\n";

    /// <summary>
    /// Only name, load, power, VRAM, source and the integrated flag are set, with the vendor taken
    /// from the name; the other readings are null, which leaves gaps for Merge to fill.
    /// </summary>
    private static GpuInfo Gpu(string name, double? util, double? vram, string source, bool integrated = false, double? power = null)
        => new(name, util, null, power, null, null, vram, null, null, Gpus.VendorOf(name), source, integrated);

    [Fact]
    public void Compose_puts_discrete_cards_first_and_fills_gaps_from_later_sources()
    {
        var igpu = Gpu("Intel(R) UHD Graphics 770", 5, null, "sysfs", integrated: true);
        var card = Gpu("NVIDIA GeForce RTX 3080", 40, 10, "nvidia-smi");
        var small = Gpu("NVIDIA GeForce GTX 1650", 1, 4, "nvidia-smi");
        var seen = Gpu("NVIDIA GeForce RTX™ 3080", 99, null, "lhm", power: 220);
        // The 1650 comes first in its list and the ™-marked name of the later source still matches
        // the RTX 3080, yet the test expects both 3080 entries ahead of the 1650 and the
        // integrated GPU last.
        var gpus = Gpus.Compose([igpu], [small, card, card], [seen], null);
        Assert.Equal(["NVIDIA GeForce RTX 3080", "NVIDIA GeForce RTX 3080", "NVIDIA GeForce GTX 1650", "Intel(R) UHD Graphics 770"], gpus.Select(g => g.Name));
        // The earlier source's reading wins; the later one fills the first card's gaps only.
        Assert.Equal((40d, 220d, "nvidia-smi+lhm"), (gpus[0].Util, gpus[0].Power, gpus[0].Source));
        Assert.Equal((40d, null, "nvidia-smi"), (gpus[1].Util, gpus[1].Power, gpus[1].Source));
        // Merging in an integrated entry marks the result integrated when that entry's source is
        // windows, but not when the same entry comes from sysfs.
        Assert.True(Gpus.Merge(gpus[0], igpu with { Source = "windows" }).Integrated);
        Assert.False(Gpus.Merge(gpus[0], igpu).Integrated);
    }

    [Fact]
    public void Nvidia_smi_lines_parse_with_missing_readings()
    {
        // The header line is skipped, a name that holds a comma is kept whole with the driver
        // version taken from the last field, and [N/A] gives a null version.
        var names = Gpus.ParseNvidiaNames("index, name, driver_version\n0, NVIDIA RTX A2000, Laptop GPU, 551.23\n1, Tesla T4, [N/A]\n");
        Assert.Equal(("NVIDIA RTX A2000, Laptop GPU", "551.23"), names[0]);
        Assert.Equal(("Tesla T4", null), names[1]);

        // After the index: load 35, temperature 61, power 70.5, an [N/A] read as null, 2048 and
        // 15360 MB read as 2 and 15 GB, another null, clock 1590 and memory clock 5000.
        var (index, gpu) = Gpus.ParseNvidiaLine("1, 35, 61, 70.5, [N/A], 2048, 15360, [N/A], 1590, 5000", names)!.Value;
        Assert.Equal(1, index);
        Assert.Equal(new GpuInfo("Tesla T4", 35, 61, 70.5, null, 2, 15, null, 1590, "nvidia", "nvidia-smi", MemClock: 5000), gpu);
        // Index 7 has no entry in names, so the card gets the fallback name.
        Assert.Equal("NVIDIA GPU", Gpus.ParseNvidiaLine("7, 1, 2, 3, 4, 5, 6, 7, 8", names)!.Value.Gpu.Name);
        // Too few fields, or an index that is not a number, yield null.
        Assert.Null(Gpus.ParseNvidiaLine("0, 35, 61", names));
        Assert.Null(Gpus.ParseNvidiaLine("[N/A], 1, 2, 3, 4, 5, 6, 7, 8", names));
    }

    [Fact]
    public void Lhm_tree_yields_each_gpu_node_with_its_preferred_sensors()
    {
        var tree = JsonDocument.Parse("""
            {"Text": "Sensor", "Children": [{"Text": "PC", "Children": [
              {"Text": "AMD Ryzen 7 7700", "HardwareId": "/amdcpu/0", "Children": [
                {"Text": "Powers", "Children": [{"Text": "Package", "Value": "45 W", "SensorId": "/amdcpu/0/power/0"}]}]},
              {"Text": "NVIDIA GeForce RTX 4070", "HardwareId": "/gpu-nvidia/0", "Children": [
                {"Text": "Temperatures", "Children": [{"Text": "GPU Core", "Value": "48 °C"}, {"Text": "GPU Hot Spot", "Value": "58,5 °C"}]},
                {"Text": "Powers", "Children": [{"Text": "GPU Core", "Value": "30 W"}, {"Text": "GPU Package", "Value": "95.5 W"}]},
                {"Text": "Controls", "Children": [{"Text": "GPU Fan", "Value": "40 %"}]},
                {"Text": "Fans", "Children": [{"Text": "GPU Fan 1", "Value": "1100 RPM"}]},
                {"Text": "Load", "Children": [{"Text": "GPU Core", "Value": "61 %"}]},
                {"Text": "Data", "Children": [{"Text": "GPU Memory Total", "Value": "12288 MB"}]}]},
              {"Text": "AMD Radeon Graphics", "ImageURL": "images_icon/ati.png", "Children": []},
              {"Text": "Fan", "ImageURL": "images_icon/nvidia.png", "SensorId": "/x"}]}]}
            """).RootElement;
        // The CPU node and the Fan leaf, a sensor with an NVIDIA icon, are not counted, which
        // leaves two GPUs.
        var gpus = Gpus.ParseLhm(tree);
        Assert.Equal(2, gpus.Count);
        // Power takes GPU Package 95.5 W over GPU Core 30 W, the hot spot 58,5 is read with a
        // comma decimal as 58.5, fan 40 comes from Controls and 1100 RPM from Fans, and 12288 MB
        // becomes 12 GB.
        Assert.Equal(new GpuInfo("NVIDIA GeForce RTX 4070", 61, 48, 95.5, null, null, 12, 40, null, "nvidia", "lhm", false,
            HotSpot: 58.5, FanRpm: 1100), gpus[0]);
        // The AMD node has no HardwareId and no sensors, yet still counts as an integrated AMD
        // GPU.
        Assert.Equal(("amd", true), (gpus[1].Vendor, gpus[1].Integrated));
    }

    [Fact]
    public void Sysfs_reads_amd_and_intel_cards_and_names_them_from_pci_ids()
    {
        var ids = Put("pci.ids", "# ids\n1002  Advanced Micro Devices, Inc. [AMD/ATI]\n\t744c  Navi 31 [Radeon RX 7900 XT/7900 XTX]\n\t\t1002 0e3b  Radeon RX 7900 GRE\n"
            + "\t73ff  Navi 23\n8086  Intel Corporation\n\t56a0  DG2 [Arc A770]\n");
        // The bracketed part of a device name is returned when there is one, and the whole name
        // otherwise.
        Assert.Equal("Radeon RX 7900 XT/7900 XTX", Gpus.PciName(0x1002, 0x744c, ids));
        Assert.Equal("Navi 23", Gpus.PciName(0x1002, 0x73ff, ids));
        // 0e3b appears only as a subsystem line, indented by two tabs, so it is not found as a
        // device.
        Assert.Null(Gpus.PciName(0x1002, 0x0e3b, ids));

        var amd = "drm/card0/device/";
        // 25769803776 and 1073741824 bytes become 24 and 1 GB, the starred pp_dpm_sclk line gives
        // clock 2482, millidegrees give 52 edge, 61 junction and 100 maximum, 45000000 microwatts
        // give 45 W, and fan 1200 of 3000 RPM gives 40 %.
        foreach (var (file, text) in new[] { ("vendor", "0x1002"), ("device", "0x744c"), ("gpu_busy_percent", "37"),
                     ("mem_info_vram_total", "25769803776"), ("mem_info_vram_used", "1073741824"), ("pp_dpm_sclk", "0: 500Mhz\n1: 2482Mhz *\n"),
                     ("hwmon/hwmon3/temp1_input", "52000"), ("hwmon/hwmon3/temp1_label", "edge"), ("hwmon/hwmon3/temp2_input", "61000"),
                     ("hwmon/hwmon3/temp2_label", "junction"), ("hwmon/hwmon3/power1_average", "45000000"), ("hwmon/hwmon3/fan1_input", "1200"),
                     ("hwmon/hwmon3/fan1_max", "3000"), ("hwmon/hwmon3/temp1_crit", "100000") })
            Put(amd + file, text);
        Put("drm/card0-DP-1/status", "connected");
        foreach (var (file, text) in new[] { ("vendor", "0x8086"), ("device", "0x56a0"), ("uevent", "DRIVER=xe\nPCI_SLOT_NAME=0000:03:00.0"), ("tile0/gt0/freq0/cur_freq", "2100") })
            Put("drm/card1/device/" + file, text);
        var fdinfo = Put("proc/42/fdinfo/9", I915("0000:03:00.0", "5", 1_000_000_000));
        var time = new FakeTimeProvider();
        var usage = new DrmUsage(time, 30);

        var first = Gpus.ReadSysfs(Path.Combine(_root, "drm"), ids, Path.Combine(_root, "proc"), usage);
        Assert.Equal(new GpuInfo("AMD Radeon RX 7900 XT/7900 XTX", 37, 52, 45, null, 1, 24, 40, 2482, "amd", "sysfs", false,
            HotSpot: 61, FanRpm: 1200, TempMax: 100), first[0]);
        // With no earlier fdinfo sample, the Intel card's load is still null after the first read.
        Assert.Equal(("Intel Arc A770", null, 2100d, false), (first[1].Name, first[1].Util, first[1].Clock, first[1].Integrated));

        time.Advance(TimeSpan.FromSeconds(1));
        File.WriteAllText(fdinfo, I915("0000:03:00.0", "5", 1_400_000_000));
        // Render time grew by 0.4 s over 1 s of fake time, so the Intel load reads 40.
        Assert.Equal(40, Gpus.ReadSysfs(Path.Combine(_root, "drm"), ids, Path.Combine(_root, "proc"), usage)[1].Util);
    }

    [Fact]
    public void Drm_usage_counts_each_client_once_over_i915_and_xe()
    {
        static string Xe(long cycles, long total) =>
            $"drm-driver:\txe\ndrm-pdev:\t0000:04:00.0\ndrm-client-id:\t3\ndrm-cycles-rcs:\t{cycles}\ndrm-total-cycles-rcs:\t{total}\ndrm-cycles-bcs:\t0\ndrm-total-cycles-bcs:\t{total}\n";
        // Two descriptors of one process that show the same client id on one card must count once.
        var a = Put("proc/100/fdinfo/4", I915("0000:00:02.0", "7", 1_000_000_000));
        var b = Put("proc/100/fdinfo/5", I915("0000:00:02.0", "7", 1_000_000_000));   // the same client again
        // The xe driver reports busy cycles against total cycles per engine instead of
        // nanoseconds.
        var xe = Put("proc/200/fdinfo/3", Xe(1000, 10_000));
        Put("proc/200/fdinfo/0", "pos:\t0\nflags:\t02\n");
        Put("proc/self/fdinfo/1", I915("0000:00:02.0", "8", 0));
        var time = new FakeTimeProvider();
        var usage = new DrmUsage(time, 30);
        var proc = Path.Combine(_root, "proc");
        string[] cards = ["0000:00:02.0", "0000:04:00.0"];

        // With no earlier sample to compare against, the first call reports nothing.
        Assert.Empty(usage.Sample(proc, cards));
        time.Advance(TimeSpan.FromSeconds(1));
        File.WriteAllText(a, I915("0000:00:02.0", "7", 1_250_000_000));
        File.WriteAllText(b, I915("0000:00:02.0", "7", 1_250_000_000));
        File.WriteAllText(xe, Xe(4000, 20_000));
        var load = usage.Sample(proc, cards);
        // Client 7 ran 0.25 s more in 1 s, giving 25 rather than the 50 of a double count; the xe
        // client used 3000 of 10000 more cycles, giving 30.
        Assert.Equal(new Dictionary<string, double> { ["0000:00:02.0"] = 25, ["0000:04:00.0"] = 30 }, load);
        // Sooner than the interval, the last result stands.
        File.WriteAllText(xe, Xe(9000, 21_000));
        // No fake time has passed since the last sample, so the same dictionary comes back and the
        // new xe counters are not read.
        Assert.Same(load, usage.Sample(proc, cards));
    }
}
