/*
 * Checks the hardware inventory from /api/sysinfo and the live telemetry from /api/live that the
 * program derives from a described machine. Machine builds the wmi.json content from three
 * namespaces. Disk adds a physical disk linked to its reliability counter through __ASSOCIATORS,
 * and Log builds the raw NVMe health log that the program reads from a PhysicalDrive file in the
 * machine folder; a devicestate file there gives the join state. Tests change these between
 * requests with SetWmi or plain file writes, and the next request reflects the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ZalmeTix.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// Every namespace is present even when it is empty, so a query for a missing class finds
        /// its namespace and returns no instances.
        /// </summary>
        static Dictionary<string, object> Machine(object cimv2 = null, object wmi = null, object storage = null) => new Dictionary<string, object>
        {
            ["root\\cimv2"] = cimv2 ?? new { },
            ["root\\wmi"] = wmi ?? new { },
            ["root\\Microsoft\\Windows\\Storage"] = storage ?? new { }
        };

        /// <summary>
        /// A 512-byte NVMe SMART/health log with the fields ReadNvmeSmartDirect reads.
        /// </summary>
        static byte[] Log(int kelvin, byte wear, long hours, long errors)
        {
            // The offsets follow the NVMe health information log: composite temperature in kelvin
            // as two bytes at offset 1, percentage used at 5, and the low eight bytes of the
            // sixteen-byte power-on hours and media error fields at 128 and 160.
            var log = new byte[512];
            BitConverter.GetBytes((ushort)kelvin).CopyTo(log, 1);
            log[5] = wear;
            BitConverter.GetBytes(hours).CopyTo(log, 128);
            BitConverter.GetBytes(errors).CopyTo(log, 160);
            return log;
        }

        /// <summary>
        /// ASSOCIATORS OF finds the disk by __RELPATH; __ASSOCIATORS names the counter "rel" plus
        /// the id, so Disk("0") links to the counter whose path ends in rel0, and Disk("2") links
        /// to none.
        /// </summary>
        static object Disk(string id, string name, long size, int media, int bus, int health) => new
        {
            __RELPATH = "MSFT_PhysicalDisk.ObjectId=\"" + id + "\"",
            __ASSOCIATORS = new[] { "MSFT_StorageReliabilityCounter.ObjectId=\"rel" + id + "\"" },
            DeviceId = id, FriendlyName = name, Size = size, MediaType = media, BusType = bus, HealthStatus = health
        };

        /// <summary>
        /// Serializes a node compactly and turns an absent or null node into the text null, so both
        /// compare the same way.
        /// </summary>
        static string Text(JsonNode n) => n?.ToJsonString() ?? "null";

        // The whole inventory of a laptop, as Program.cs computes it.
        [Fact]
        public void SysinfoReportsTheMachine()
        {
            var wmi = Machine(
                new
                {
                    Win32_ComputerSystem = new[] { new { Manufacturer = "Dell Inc.", Model = "Latitude 5420", TotalPhysicalMemory = 17014632448 } },
                    Win32_BIOS = new[] { new { SerialNumber = "7XK2QH3", SMBIOSBIOSVersion = "1.21.0 " } },
                    Win32_ComputerSystemProduct = new[] { new { UUID = "4C4C4544-0058-4B10-8032-B7C04F514833" } },
                    Win32_OperatingSystem = new[] { new { Caption = "Microsoft Windows 10 Pro", BuildNumber = "19045" } },
                    Win32_Processor = new[] { new { Name = "Intel(R) Core(TM) i5-1145G7", NumberOfCores = 4, NumberOfLogicalProcessors = 8, MaxClockSpeed = 2611 } },
                    Win32_PhysicalMemory = new[]
                    {
                        new { Capacity = 8589934592, ConfiguredClockSpeed = 3200, Manufacturer = "Hynix", DeviceLocator = "DIMM A" },
                        new { Capacity = 4294967296, ConfiguredClockSpeed = 2667, Manufacturer = "Micron", DeviceLocator = "DIMM B" }
                    },
                    Win32_VideoController = new[] { new { Name = "Intel(R) Iris(R) Xe Graphics", AdapterRAM = 2147483648, DriverVersion = "30.0.101.1404" } },
                    Win32_Battery = new[] { new { EstimatedChargeRemaining = 64, BatteryStatus = 1 } },
                    Win32_PnPEntity = new[] { new { Name = "Intel(R) Wireless Bluetooth(R)", PNPClass = "Bluetooth", DeviceID = "USB\\VID_8087&PID_0026\\5&1" } }
                },
                new
                {
                    BatteryStaticData = new[] { new { DesignedCapacity = 50000 } },
                    BatteryFullChargedCapacity = new[] { new { FullChargedCapacity = 42000 } },
                    BatteryCycleCount = new[] { new { CycleCount = 301 } },
                    BatteryStatus = new[] { new { PowerOnline = false, Charging = false } }
                },
                new
                {
                    MSFT_PhysicalDisk = new[]
                    {
                        Disk("0", "KXG60ZNV512G NVMe", 512110190592, 4, 17, 0),
                        Disk("1", "ST1000LM035", 1000204886016, 3, 11, 1),
                        Disk("2", "SanDisk Cruzer", 15376000000, 0, 7, 0)
                    },
                    MSFT_StorageReliabilityCounter = new object[]
                    {
                        new { __RELPATH = "MSFT_StorageReliabilityCounter.ObjectId=\"rel0\"", ReadErrorsTotal = 0 },
                        new { __RELPATH = "MSFT_StorageReliabilityCounter.ObjectId=\"rel1\"", Wear = 0, PowerOnHours = 15000, Temperature = 35, ReadErrorsTotal = 2 }
                    }
                });
            // This namespace is added outside Machine; its AdminPwd entry with IsSet 1 makes
            // biosPasswordClean false below.
            wmi["root\\dcim\\sysman"] = new { DCIM_BIOSPassword = new[] { new { AttributeName = "AdminPwd", IsSet = 1 } } };
            using (var app = new App(wmi))
            {
                // Disk 0 takes its wear of 5, its 2210 hours, its 3 read errors and its
                // temperature from this log: 310 K is shown as 37 °C.
                File.WriteAllBytes(Path.Combine(app.Machine, "PhysicalDrive0"), Log(310, 5, 2210, 3));
                // AzureAdJoined=YES alone is enough to mark the machine as managed.
                File.WriteAllText(Path.Combine(app.Machine, "devicestate"), "AzureAdJoined=YES\nDomainJoined=NO\n");
                // Sizes are bytes divided by 1024³ and rounded to one decimal: 512110190592 gives
                // 476.9 and 1000204886016 gives 931.5; the disk with BusType 7 is not listed.
                var s = app.Json("/api/sysinfo");
                // The trailing space of the BIOS version is trimmed.
                Assert.Equal("Dell Inc.|Latitude 5420|7XK2QH3|1.21.0|4C4C4544-0058-4B10-8032-B7C04F514833|Microsoft Windows 10 Pro|19045",
                    string.Join("|", new[] { "manufacturer", "model", "serialNumber", "biosVersion", "uuid", "osName", "osBuild" }.Select(k => (string)s[k])));
                Assert.Equal("{\"name\":\"Intel(R) Core(TM) i5-1145G7\",\"cores\":4,\"threads\":8,\"maxClockMhz\":2611}", Text(s["cpu"]));
                // 17014632448 bytes divided by 1024³ is 15.85, shown as 15.8; the modules of
                // 8589934592 and 4294967296 bytes are 8 and 4.
                Assert.Equal("{\"totalGb\":15.8,\"modules\":[{\"capacityGb\":8,\"speedMhz\":3200,\"manufacturer\":\"Hynix\",\"slot\":\"DIMM A\"}," +
                    "{\"capacityGb\":4,\"speedMhz\":2667,\"manufacturer\":\"Micron\",\"slot\":\"DIMM B\"}]}", Text(s["ram"]));
                // AdapterRAM 2147483648 bytes divided by 1024² gives 2048 MB.
                Assert.Equal("[{\"name\":\"Intel(R) Iris(R) Xe Graphics\",\"vramMb\":2048,\"driverVersion\":\"30.0.101.1404\"}]", Text(s["gpus"]));
                // The NVMe disk's missing values come from its log, the SATA disk keeps its counter, the USB disk is left out.
                Assert.Equal("[{\"model\":\"KXG60ZNV512G NVMe\",\"sizeGb\":476.9,\"mediaType\":\"SSD\",\"busType\":\"NVMe\",\"healthStatus\":\"Healthy\"," +
                    "\"wearPercent\":5,\"powerOnHours\":2210,\"temperatureC\":37,\"readErrors\":3}," +
                    "{\"model\":\"ST1000LM035\",\"sizeGb\":931.5,\"mediaType\":\"HDD\",\"busType\":\"SATA\",\"healthStatus\":\"Warning\"," +
                    "\"wearPercent\":0,\"powerOnHours\":15000,\"temperatureC\":35,\"readErrors\":2}]", Text(s["storage"]));
                // Health is full charge over design capacity: 42000 / 50000 gives 84 percent.
                Assert.Equal("{\"present\":true,\"designCapacityMwh\":50000,\"fullChargeCapacityMwh\":42000,\"healthPercent\":84,\"cycleCount\":301," +
                    "\"chargePercent\":64,\"acOnline\":false}", Text(s["battery"]));
                Assert.False((bool)s["security"]["mdmClean"]);
                Assert.Equal("KURUMSAL / MDM TESPİT EDİLDİ", (string)s["security"]["mdmStatus"]);
                Assert.False((bool)s["security"]["biosPasswordClean"]);
                Assert.Equal("BIOS Şifresi VAR! (Dell WMI)", (string)s["security"]["biosPasswordStatus"]);
                // A PnP entity of class Bluetooth is enough to set bluetoothPresent.
                Assert.True((bool)s["network"]["bluetoothPresent"]);
            }
        }

        // The live values, averaged, converted, summed and capped as Program.cs does.
        [Fact]
        public void LiveReportsTheTelemetry()
        {
            var wmi = Machine(
                new
                {
                    Win32_Processor = new[] { new { LoadPercentage = 30 }, new { LoadPercentage = 50 } },
                    Win32_PerfFormattedData_Counters_ThermalZoneInformation = new[] { new { HighPrecisionTemperature = 3132, Temperature = 313 } },
                    Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine = new[] { new { UtilizationPercentage = 60 }, new { UtilizationPercentage = 70 } },
                    Win32_Battery = new[] { new { EstimatedChargeRemaining = 55 } },
                    Win32_PnPEntity = new[]
                    {
                        new { Name = "USB Root Hub (USB 3.0)", DeviceID = "USB\\ROOT_HUB30\\4&1" },
                        new { Name = "Integrated Camera", DeviceID = "USB\\VID_04F2&PID_B6D9&MI_00\\6&1" },
                        new { Name = "Integrated Camera", DeviceID = "USB\\VID_04F2&PID_B6D9&MI_02\\6&2" },
                        new { Name = "", DeviceID = "USB\\VID_0000\\7&1" },
                        new { Name = "PCI Express Root Port", DeviceID = "PCI\\VEN_8086&DEV_9A09\\3&1" }
                    }
                },
                new { BatteryStatus = new[] { new { PowerOnline = true } } });
            using (var app = new App(wmi))
            {
                var live = app.Json("/api/live");
                // The two processor loads, 30 and 50, average to 40.
                Assert.Equal(40, (int)live["cpuLoadPercent"]);
                // HighPrecisionTemperature is in tenths of a kelvin: 3132 is 313.2 K, about 40.05
                // °C, reported as 40.1.
                Assert.Equal(40.1, (double)live["temperatureC"]);
                // No class in the fixture gives a GPU temperature, so the field is null.
                Assert.Null(live["gpuTempC"]);
                // The GPU engine loads are summed, 60 + 70 = 130, and capped at 100.
                Assert.Equal(100, (int)live["gpuLoadPercent"]);
                // acOnline comes from PowerOnline in the root\wmi BatteryStatus class.
                Assert.True((bool)live["acOnline"]);
                Assert.Equal(55, (int)live["batteryPercent"]);
                // Only USB device IDs count; the two camera interfaces share one name and appear
                // once, the entry with an empty name is dropped, and the PCI entry is ignored.
                Assert.Equal("[\"USB Root Hub (USB 3.0)\",\"Integrated Camera\"]", Text(live["usbDevices"]));
            }
        }

        // The BIOS password classes are asked Lenovo, then HP, then Dell; the first match decides.
        [Fact]
        public void BiosPasswordFollowsTheVendorOrder()
        {
            // The class in root\wmi reports PasswordState 0, which reads as no password.
            var m = Machine(wmi: new { Lenovo_BiosPasswordSettings = new[] { new { PasswordState = 0 } } });
            m["root\\hp\\instrumentedBIOS"] = new { HP_BIOSSetting = new[] { new { Name = "Power-On Password", IsSet = 1, Value = "Set" }, new { Name = "Setup Password", IsSet = 0, Value = "Set" } } };
            m["root\\dcim\\sysman"] = new { DCIM_BIOSPassword = new[] { new { AttributeName = "SystemPwd", IsSet = 0 } } };
            using (var app = new App(m))
            {
                // Rewrites wmi.json from the current contents of m on each call, so the edits to m
                // below reach the program's next request.
                string Bios()
                {
                    app.SetWmi(m);
                    var s = app.Json("/api/sysinfo")["security"];
                    return Text(s["biosPasswordClean"]) + " " + (string)s["biosPasswordStatus"];
                }
                // The root\wmi class is asked first and decides, even though the other two
                // namespaces also hold entries.
                Assert.Equal("true BIOS Şifresi Yok (Lenovo WMI)", Bios());
                m["root\\wmi"] = new { };
                // Once root\wmi is emptied the next namespace decides, and its Power-On Password
                // entry has IsSet 1.
                Assert.Equal("false BIOS Şifresi VAR! (HP WMI)", Bios());
                m["root\\hp\\instrumentedBIOS"] = new { };
                // With that namespace emptied as well, the last one decides: SystemPwd with IsSet
                // 0 reads as no password.
                Assert.Equal("true BIOS Şifresi Yok (Dell WMI)", Bios());
                m["root\\dcim\\sysman"] = new { DCIM_BIOSPassword = new[] { new { AttributeName = "HddPwd", IsSet = 1 } } };
                // An attribute name the program does not check leaves the state unknown, so
                // biosPasswordClean is null and the fallback message is shown.
                Assert.Equal("null Otomatik Okunamıyor (Anakart WMI Kapalı — BIOS'u Kontrol Edin)", Bios());
            }
        }

        // Any of AzureAdJoined, DomainJoined or an MdmUrl marks the machine as managed.
        [Fact]
        public void MdmIsReadFromTheDeviceState()
        {
            // All namespaces are empty; only devicestate changes between requests.
            using (var app = new App(Machine()))
            {
                string Mdm(string state)
                {
                    File.WriteAllText(Path.Combine(app.Machine, "devicestate"), state);
                    return (string)app.Json("/api/sysinfo")["security"]["mdmStatus"];
                }
                // DomainJoined=YES alone marks the machine as managed.
                Assert.Equal("KURUMSAL / MDM TESPİT EDİLDİ", Mdm("AzureAdJoined=NO\nDomainJoined=YES\n"));
                // A non-empty MdmUrl alone marks the machine as managed.
                Assert.Equal("KURUMSAL / MDM TESPİT EDİLDİ", Mdm("AzureAdJoined=NO\nMdmUrl=https://enrollment.manage.microsoft.com/EnrollmentServer/Discovery.svc\n"));
                // NO for both joins and an empty MdmUrl read as clean.
                Assert.Equal("Temiz (MDM / Autopilot Yok)", Mdm("AzureAdJoined=NO\nDomainJoined=NO\nMdmUrl=\n"));
            }
        }

        // The direct read drops a temperature outside 201 to 449 K and hours past 2,000,000,
        // clamps the error count, and reads no drive for a DeviceId that is not a number.
        [Fact]
        public void NvmeReadKeepsItsBounds()
        {
            // A single NVMe disk with DeviceId 0, so its log is read from PhysicalDrive0.
            using (var app = new App(Machine(storage: new { MSFT_PhysicalDisk = new[] { Disk("0", "NVMe", 256060514304, 4, 17, 0) } })))
            {
                JsonNode Read(byte[] log)
                {
                    File.WriteAllBytes(Path.Combine(app.Machine, "PhysicalDrive0"), log);
                    return app.Json("/api/sysinfo")["storage"][0];
                }
                var d = Read(Log(200, 7, 10, 5000000000));
                // 200 K is below the lower bound of 201, so the temperature is null; 5,000,000,000
                // errors exceed the int range and are clamped to 2147483647.
                Assert.Equal("null 7 10 2147483647", Text(d["temperatureC"]) + " " + d["wearPercent"] + " " + d["powerOnHours"] + " " + d["readErrors"]);
                d = Read(Log(450, 7, 2000000, -1));
                // 450 K is above 449; exactly 2,000,000 hours is already dropped; -1 errors become
                // 0.
                Assert.Equal("null 7 null 0", Text(d["temperatureC"]) + " " + d["wearPercent"] + " " + Text(d["powerOnHours"]) + " " + d["readErrors"]);
                // With a DeviceId that is not a number no drive is read, so even a valid log
                // leaves wear, hours and temperature null, and readErrors falls to 0.
                app.SetWmi(Machine(storage: new { MSFT_PhysicalDisk = new[] { Disk("abc", "NVMe", 256060514304, 4, 17, 0) } }));
                d = Read(Log(310, 7, 10, 5));
                Assert.Equal("null null null 0", Text(d["temperatureC"]) + " " + Text(d["wearPercent"]) + " " + Text(d["powerOnHours"]) + " " + d["readErrors"]);
            }
        }

        // Whole kelvin when the tenths are missing, the ACPI zone when the counters give nothing,
        // and a machine without battery.
        [Fact]
        public void TemperatureFallsBackAndNoBatteryIsReported()
        {
            // HighPrecisionTemperature is 0, so the whole-kelvin Temperature 318 is used: 318 −
            // 273.15 = 44.85, reported as 44.9.
            var m = Machine(new { Win32_PerfFormattedData_Counters_ThermalZoneInformation = new[] { new { HighPrecisionTemperature = 0, Temperature = 318 } } },
                new { MSAcpi_ThermalZoneTemperature = new[] { new { CurrentTemperature = 3232 } } });
            using (var app = new App(m))
            {
                Assert.Equal(44.9, (double)app.Json("/api/live")["temperatureC"]);
                // Without the counter class the ACPI zone is used: 3232 tenths of a kelvin is
                // 323.2 K, about 50.05 °C, reported as 50.1.
                app.SetWmi(Machine(wmi: new { MSAcpi_ThermalZoneTemperature = new[] { new { CurrentTemperature = 3232 } } }));
                var live = app.Json("/api/live");
                Assert.Equal(50.1, (double)live["temperatureC"]);
                // With no battery classes, acOnline is false and batteryPercent is null.
                Assert.Equal("false null", Text(live["acOnline"]) + " " + Text(live["batteryPercent"]));
                // The sysinfo battery object shrinks to present false.
                Assert.Equal("{\"present\":false}", Text(app.Json("/api/sysinfo")["battery"]));
            }
        }
    }
}
