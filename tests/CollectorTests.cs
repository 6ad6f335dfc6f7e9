/*
 * Drives Collector.Collect end to end from text repositories written as namespace, class and row
 * lines, and checks the SystemSpecs it fills. Each test builds a repository from the shared
 * constants plus its own rows, runs it through the Collect helper, then asserts on the mapped
 * fields, on Notes.Build over the result and on the Missing list of sections the repository
 * lacked. One test also opens a LANMELIO_WINDOWS file to show how those readings are joined to the
 * WMI devices by name and path.
 */
using System.Linq;
using LanmeLio.SysInfo;
using Xunit;

/// <summary>
/// Classes in the same xUnit collection never run in parallel, so the StandInFile scopes opened
/// here and in LiveSamplingTests never overlap.
/// </summary>
[Collection("Stand-ins")]
public class CollectorTests
{
    const string Cimv2 = "namespace root\\cimv2\n";
    /// <summary>
    /// The classes that follow a namespace line belong to it until the next namespace line.
    /// ChassisTypes holds two values, 2 and 3, and the first test expects them to come out as
    /// Desktop.
    /// </summary>
    const string Desktop = Cimv2 +
        "class Win32_ComputerSystem Manufacturer:string Model:string SystemFamily:string PCSystemType:uint16 TotalPhysicalMemory:uint64\n" +
        "row Manufacturer=\"Dell Inc.\" Model=\"OptiPlex 7090\" PCSystemType=1 TotalPhysicalMemory=16849174528\n" +
        "class Win32_SystemEnclosure ChassisTypes:uint16[]\nrow ChassisTypes=2,3\n";

    /// <summary>
    /// Cpu ends with no row and no line break, so a test can append extra columns, as the first
    /// does with VirtualizationFirmwareEnabled, before closing the line.
    /// </summary>
    const string Cpu = "class Win32_Processor Name:string Manufacturer:string NumberOfCores:uint32 NumberOfLogicalProcessors:uint32 MaxClockSpeed:uint32 L2CacheSize:uint32 L3CacheSize:uint32 Architecture:uint16 SocketDesignation:string";
    // Win32_PhysicalMemory before Windows 10 (no SMBIOSMemoryType, no ConfiguredClockSpeed).
    const string OldMemory = "class Win32_PhysicalMemory BankLabel:string DeviceLocator:string Capacity:uint64 MemoryType:uint16 Speed:uint32 FormFactor:uint16 Manufacturer:string PartNumber:string\n";

    /// <summary>
    /// Collect runs while the StandInFile scope for LANMELIO_WMI_REPO is open; the scope closes
    /// only after Collect has returned its specs.
    /// </summary>
    static SystemSpecs Collect(string repo)
    {
        using (new StandInFile("LANMELIO_WMI_REPO", repo)) return Collector.Collect();
    }

    [Fact]
    public void CollectFillsSpecsAndListsWhatTheRepositoryLacks()
    {
        // Memory uses the newer schema with SMBIOSMemoryType and ConfiguredClockSpeed, and storage
        // has one partition on disk 0 holding drive C.
        var s = Collect(Desktop +
            Cpu + " VirtualizationFirmwareEnabled:boolean\n" +
            "row Name=\"Intel(R) Core(TM) i7-10700 CPU @ 2.90GHz\" Manufacturer=\"GenuineIntel\" NumberOfCores=8 NumberOfLogicalProcessors=16 VirtualizationFirmwareEnabled=FALSE\n" +
            "class Win32_PhysicalMemory BankLabel:string DeviceLocator:string Capacity:uint64 SMBIOSMemoryType:uint32 MemoryType:uint16 Speed:uint32 ConfiguredClockSpeed:uint32 FormFactor:uint16 Manufacturer:string PartNumber:string\n" +
            "row DeviceLocator=\"DIMM1\" Capacity=17179869184 SMBIOSMemoryType=26 Speed=3200 ConfiguredClockSpeed=2933 FormFactor=8\n" +
            "namespace root\\Microsoft\\Windows\\Storage\n" +
            "class MSFT_Partition DiskNumber:uint32 DriveLetter:char16\nrow DiskNumber=0 DriveLetter=C\n" +
            "class MSFT_PhysicalDisk DeviceId:string FriendlyName:string Model:string MediaType:uint16 BusType:uint16 Size:uint64 HealthStatus:uint16 SpindleSpeed:uint32\n" +
            "row DeviceId=\"0\" FriendlyName=\"WDC WD10EZEX\" MediaType=0 BusType=11 Size=1000204886016 HealthStatus=0 SpindleSpeed=7200\n");

        // The maker is shortened before it is joined to the model, and
        // VirtualizationFirmwareEnabled=FALSE sets VirtualizationOff.
        Assert.Equal("Dell OptiPlex 7090", s.DisplayName);
        Assert.Equal("Desktop", s.Chassis);
        Assert.Equal("Intel Core i7-10700", s.Cpu.Name);
        Assert.True(s.Cpu.VirtualizationOff);
        // InstalledBytes equals the one module's Capacity, 17179869184, not the 16849174528
        // TotalPhysicalMemory from Win32_ComputerSystem. The speed is the configured 2933, not the
        // rated 3200.
        Assert.Equal(17179869184L, s.Memory.InstalledBytes);
        Assert.Equal("DDR4", s.Memory.Type);
        Assert.Equal(2933, s.Memory.SpeedMts);
        Assert.Equal("SATA", s.SystemDisk.Bus);
        Assert.Contains("Windows runs from a hard disk", Notes.Build(s).Select(n => n.Title));
        // Graphics is listed as missing because no Win32_VideoController class appears. The
        // storage classes are present, so Storage is not.
        Assert.Contains("Graphics", s.Missing);
        Assert.DoesNotContain("Storage", s.Missing);
    }

    [Fact]
    public void OlderSchemasFallBackToTheirColumns()
    {
        // This is the older schema: no virtualization column, only the legacy MemoryType and
        // Speed, and a Win32_PhysicalMemoryArray row.
        var s = Collect(Desktop +
            Cpu + "\n" +
            "row Name=\"AMD Ryzen 5 3600 6-Core Processor\" Manufacturer=\"AuthenticAMD\" NumberOfCores=6 NumberOfLogicalProcessors=12 MaxClockSpeed=3600\n" +
            OldMemory +
            "row DeviceLocator=\"DIMM1\" Capacity=4294967296 MemoryType=24 Speed=1600 FormFactor=8\n" +
            "class Win32_PhysicalMemoryArray MaxCapacity:uint32 MemoryDevices:uint16 Use:uint16\n" +
            "row MaxCapacity=16777216 MemoryDevices=4 Use=3\n");

        Assert.Equal("AMD Ryzen 5 3600", s.Cpu.Name);
        Assert.Equal("AMD", s.Cpu.Vendor);
        // Without the virtualization column, Virtualization stays null rather than false.
        Assert.Null(s.Cpu.Virtualization);
        Assert.Equal("DDR3", s.Memory.Type);
        Assert.Equal(1600, s.Memory.SpeedMts);
        // SlotsTotal comes from MemoryDevices=4. MaxBytes comes from MaxCapacity read in KiB:
        // 16777216 × 1024 = 17179869184.
        Assert.Equal(4, s.Memory.SlotsTotal);
        Assert.Equal(17179869184L, s.Memory.MaxBytes);
    }

    /// <summary>
    /// First case: the zero-capacity Ghost row is dropped. BankLabel is joined to DeviceLocator
    /// when both exist, so the two DIMM 0 rows stay apart, and the Controller1- prefix is trimmed.
    /// Second case: ChannelA-DIMM0 becomes Slot N · Channel A, numbered by position among the kept
    /// rows, and a row with no locator gets a bare Slot 3.
    /// </summary>
    [Theory]
    [InlineData("row DeviceLocator=\"Ghost\" Capacity=0\n" +
                "row BankLabel=\"BANK 0\" DeviceLocator=\"DIMM 0\" Capacity=8589934592\n" +
                "row BankLabel=\"BANK 1\" DeviceLocator=\"DIMM 0\" Capacity=8589934592\n" +
                "row DeviceLocator=\"Controller1-ChannelB-DIMM1\" Capacity=8589934592\n",
                "BANK 0 · DIMM 0|BANK 1 · DIMM 0|ChannelB-DIMM1")]
    [InlineData("row DeviceLocator=\"ChannelA-DIMM0\" Capacity=8589934592\n" +
                "row DeviceLocator=\"ChannelA-DIMM0\" Capacity=8589934592\n" +
                "row Capacity=8589934592\n",
                "Slot 1 · Channel A|Slot 2 · Channel A|Slot 3")]
    public void MemorySlotsGetDistinctLabels(string rows, string labels)
    {
        // The repository holds only the memory class; only the Slot labels are compared.
        var s = Collect(Cimv2 + OldMemory + rows);
        Assert.Equal(labels, string.Join("|", s.Memory.Modules.Select(m => m.Slot)));
    }

    [Fact]
    public void DiscreteGpusComeFirstAndVirtualAdaptersAreDropped()
    {
        // The remote display adapter row is dropped, and the discrete card comes first although it
        // is listed last. The DriverDate string in WMI datetime form becomes a plain date.
        var s = Collect(Cimv2 + "class Win32_VideoController Name:string AdapterRAM:uint32 DriverVersion:string DriverDate:datetime\n" +
            "row Name=\"Microsoft Remote Display Adapter\"\n" +
            "row Name=\"Intel(R) UHD Graphics 630\" AdapterRAM=1073741824 DriverDate=\"20230515000000.000000-000\"\n" +
            "row Name=\"NVIDIA GeForce RTX 3060\" AdapterRAM=4293918720\n");
        Assert.Equal("NVIDIA GeForce RTX 3060|Intel UHD Graphics 630", string.Join("|", s.Gpus.Select(g => g.Name)));
        // VramBytes keeps the AdapterRAM value 4293918720 unchanged.
        Assert.Equal(4293918720L, s.Gpus[0].VramBytes);
        Assert.True(s.Gpus[1].Integrated);
        Assert.Equal(new System.DateTime(2023, 5, 15), s.Gpus[1].DriverDate);
    }

    [Fact]
    public void WindowsReadingsJoinTheWmiDevices()
    {
        // These are the instance names of the two monitors. The test expects each Display entry in
        // the readings below to join the monitor whose instance name shares the maker code and UID
        // parts written between # marks in its path.
        const string panel = @"DISPLAY\BOE0B7A\4&1f&0&UID8_0", hdmi = @"DISPLAY\GSM5B7F\5&2a&0&UID43_0";
        // Display 2 sits at 0,0 and is expected first, as the primary. GPU 2's reading of 90
        // appears on no GPU in the expected result, and Drive 1 has no temperature line.
        using (new StandInFile("LANMELIO_WINDOWS",
            "Display 1 size = 1920x1080\nDisplay 1 position = 1920,0\nDisplay 1 refresh = 60\nDisplay 1 scale = 100\n" +
            "Display 1 path = \\\\?\\DISPLAY#GSM5B7F#5&2a&0&UID43#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}\n" +
            "Display 2 size = 2880x1800\nDisplay 2 position = 0,0\nDisplay 2 refresh = 60\nDisplay 2 scale = 200\n" +
            "Display 2 modes = 2880x1800@60 1800x2880@120 1920x1200@144\n" +
            "Display 2 path = \\\\?\\DISPLAY#BOE0B7A#4&1f&0&UID8#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}\n" +
            "GPU 1 LUID = 0x1\nGPU 1 type = 1\nGPU 1 name = Graphics adapter\nGPU 1 temperature = 61\n" +
            "GPU 2 LUID = 0x2\nGPU 2 type = 5\nGPU 2 name = Microsoft Basic Render Driver\nGPU 2 temperature = 90\n" +
            "GPU 3 LUID = 0x3\nGPU 3 type = 1\nGPU 3 name = Intel(R) UHD Graphics\nGPU 3 temperature = 45\n" +
            "GPU 4 LUID = 0x4\nGPU 4 type = 1\nGPU 4 name = NVIDIA GeForce RTX 3060\nGPU 4 temperature = 70\n" +
            "GPU 5 LUID = 0x5\nGPU 5 type = 1\nGPU 5 name = NVIDIA GeForce RTX 3060\nGPU 5 temperature = 75\n" +
            "Drive 0 model = SSD\nDrive 0 temperature = 38\nDrive 0 warning = 80\nDrive 1 model = HDD\n"))
        {
            // Four WMI adapters meet five readings: two adapters share a name, and the fourth
            // adapter's name matches no reading.
            var s = Collect(Cimv2 + "class Win32_VideoController Name:string AdapterRAM:uint32 DriverVersion:string DriverDate:datetime\n" +
                "row Name=\"Intel(R) UHD Graphics\"\nrow Name=\"NVIDIA GeForce RTX 3060\"\nrow Name=\"NVIDIA GeForce RTX 3060\"\n" +
                "row Name=\"NVIDIA GeForce RTX 3050\"\n" +
                "namespace root\\wmi\nclass WmiMonitorID InstanceName:string UserFriendlyName:uint16[] ManufacturerName:uint16[]\n" +
                "row InstanceName=\"" + panel + "\" UserFriendlyName=84,66,49,0 ManufacturerName=66,79,69,0\n" +
                "row InstanceName=\"" + hdmi + "\" ManufacturerName=71,83,77,0\n" +
                "class WmiMonitorConnectionParams InstanceName:string VideoOutputTechnology:uint32\n" +
                "row InstanceName=\"" + panel + "\" VideoOutputTechnology=2147483648\nrow InstanceName=\"" + hdmi + "\" VideoOutputTechnology=5\n" +
                "namespace root\\Microsoft\\Windows\\Storage\n" +
                "class MSFT_PhysicalDisk DeviceId:string FriendlyName:string Model:string MediaType:uint16 BusType:uint16 Size:uint64 HealthStatus:uint16 SpindleSpeed:uint32\n" +
                "row DeviceId=\"0\" Model=\"SSD\" BusType=17\nrow DeviceId=\"1\" Model=\"HDD\" BusType=11\n");

            // The expected names label the panel as built-in and name the external monitor by its
            // maker, both built from the ID arrays.
            Assert.Equal("Built-in display (BOE TB1)|LG monitor",
                string.Join("|", s.Displays.Select(d => d.Name)));
            Assert.True(s.Displays[0].Primary && s.Displays[0].Internal);
            Assert.Equal(120, s.Displays[0].MaxHz);            // the same resolution turned; 144 Hz is another
            Assert.Equal(200, s.Displays[0].ScalePercent);
            Assert.Equal("HDMI", s.Displays[1].Connection);
            // Each named reading goes to its own GPU, "(R)" aside and one per card of the same name;
            // the one no name matches goes to the discrete GPU still without one.
            Assert.Equal("NVIDIA GeForce RTX 3060 70|NVIDIA GeForce RTX 3060 75|NVIDIA GeForce RTX 3050 61|Intel UHD Graphics 45",
                string.Join("|", s.Gpus.Select(g => g.Name + " " + g.TempC)));
            // Drive 0's readings land on the first disk. Drive 1, with no temperature line, leaves
            // TempC at NaN.
            Assert.Equal(38, s.Disks[0].TempC);
            Assert.Equal(80, s.Disks[0].WarnC);
            Assert.True(double.IsNaN(s.Disks[1].TempC));
            // Displays is absent from Missing because the root\wmi monitor classes are present.
            Assert.DoesNotContain("Displays", s.Missing);
        }
    }

    /// <summary>
    /// Chassis 10 with PCSystemType 1, and chassis 3 with PCSystemType 2, both give a laptop, so
    /// PCSystemType 2 outweighs a desktop chassis. The third maker overrides chassis 10 and gives
    /// Virtual machine with IsLaptop false.
    /// </summary>
    [Theory]
    [InlineData("Contoso", "10", 1, true, "Laptop")]
    [InlineData("Contoso", "3", 2, true, "Laptop")]
    [InlineData("QEMU", "10", 1, false, "Virtual machine")]
    public void ChassisDecidesLaptop(string maker, string chassis, int pcType, bool laptop, string name)
    {
        var s = Collect(Cimv2 +
            "class Win32_ComputerSystem Manufacturer:string Model:string SystemFamily:string PCSystemType:uint16 TotalPhysicalMemory:uint64\n" +
            "row Manufacturer=\"" + maker + "\" Model=\"Book 14\" PCSystemType=" + pcType + "\n" +
            "class Win32_SystemEnclosure ChassisTypes:uint16[]\nrow ChassisTypes=" + chassis + "\n");
        Assert.Equal(laptop, s.IsLaptop);
        Assert.Equal(name, s.Chassis);
    }
}
