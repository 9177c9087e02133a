/*
 * Checks three parts of Sensors. ParseHwinfo reads HWiNFO's shared-memory block and ParseAida
 * reads AIDA64's text, each into Readings of source, group, label, value and unit. PickCpu picks
 * the CPU temperature, power and core voltage out of such Readings. Hwinfo builds a block by hand:
 * a signature, then a header giving each array's offset, element size and count, then the sensor
 * and reading elements.
 */
using System.Buffers.Binary;
using System.Text;
using PulseTM.Core;
using Xunit;
using R = PulseTM.Core.Sensors.Reading;

namespace PulseTM.Tests;

public class SensorsTests
{
    // HWiNFO's v2 element sizes (longer than v1's 264 and 316), so the parser must step by the
    // sizes in the header.
    const int SensorSize = 392, ReadingSize = 460, SensorOff = 48;

    static byte[] Hwinfo(string signature, string[] sensors, (int type, int sensor, string label, string unit, double value)[] readings)
    {
        // The readings start right after the sensor array.
        int readingOff = SensorOff + sensors.Length * SensorSize;
        var b = new byte[readingOff + readings.Length * ReadingSize];
        void U(int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), v);
        void S(int o, string s) => Encoding.Latin1.GetBytes(s).CopyTo(b, o);
        S(0, signature);
        // At 20 the header holds the sensor offset, size and count; at 32 the same three for
        // readings.
        U(20, SensorOff); U(24, SensorSize); U(28, sensors.Length);
        U(32, readingOff); U(36, ReadingSize); U(40, readings.Length);
        // Each sensor's name sits 8 bytes into its element.
        for (int i = 0; i < sensors.Length; i++) S(SensorOff + i * SensorSize + 8, sensors[i]);
        for (int i = 0; i < readings.Length; i++)
        {
            int o = readingOff + i * ReadingSize;
            var r = readings[i];
            U(o, r.type); U(o + 4, r.sensor);
            // A reading holds its type, its sensor index, the original label at 12, a user label
            // at 140, the unit at 268 and the value as a double at 284. The expected output uses
            // the original label.
            S(o + 12, r.label); S(o + 140, "renamed by user"); S(o + 268, r.unit);
            BinaryPrimitives.WriteDoubleLittleEndian(b.AsSpan(o + 284), r.value);
        }
        return b;
    }

    [Fact]
    public void HwinfoBlockGivesEachReadingWithItsSensorAndUnit()
    {
        // 212 °F is 100 °C, so Fahrenheit readings are converted to Celsius. Sensor index 9 has no
        // sensor and gets an empty group.
        var b = Hwinfo("HWiS", ["CPU [#0]: DTS", "GPU [#0]"],
        [
            (1, 0, "CPU Package", "\u00B0C", 71),
            (1, 1, "GPU Temperature", "\u00B0F", 212),   // shown in °F by HWiNFO, kept in °C
            (7, 0, "Physical Memory Used", "MB", 4000),  // usage type, kept with its own unit
            (4, 0, "IA Cores Current", "A", 20),
            (5, 0, "CPU Package Power", "W", 65.5),
            (2, 9, "Vcore", "V", 1.25),                  // sensor index past the sensor array
            (7, 0, "Total CPU Usage", "%", 12.5),
            (6, 1, "GPU Clock", "MHz", 1800),
            (3, 1, "GPU Fan", "RPM", 900),
        ]);
        Assert.Equal(
        [
            new R("HWiNFO", "CPU [#0]: DTS", "CPU Package", 71, "°C"),
            new R("HWiNFO", "GPU [#0]", "GPU Temperature", 100, "°C"),
            new R("HWiNFO", "CPU [#0]: DTS", "Physical Memory Used", 4000, "MB"),
            new R("HWiNFO", "CPU [#0]: DTS", "IA Cores Current", 20, "A"),
            new R("HWiNFO", "CPU [#0]: DTS", "CPU Package Power", 65.5, "W"),
            new R("HWiNFO", "", "Vcore", 1.25, "V"),
            new R("HWiNFO", "CPU [#0]: DTS", "Total CPU Usage", 12.5, "%"),
            new R("HWiNFO", "GPU [#0]", "GPU Clock", 1800, "MHz"),
            new R("HWiNFO", "GPU [#0]", "GPU Fan", 900, "RPM"),
        ], Sensors.ParseHwinfo(b));
    }

    /// <summary>
    /// Only the HWiS signature is accepted; any other signature gives no readings.
    /// </summary>
    [Fact]
    public void HwinfoBlockThatStoppedGivesNothing() =>
        Assert.Empty(Sensors.ParseHwinfo(Hwinfo("DEAD", ["CPU"], [(1, 0, "CPU Package", "\u00B0C", 60)])));

    [Fact]
    public void AidaTextGivesNumericItemsGroupedByKind()
    {
        // The Date item isn't numeric and is dropped. Each tag sets the group, and the System
        // items get MHz, % or no unit depending on the item. 1,215 with a comma reads as 1.215,
        // and spaces or CRLF between tags don't matter.
        const string text =
            "<sys><id>SDATE</id><label>Date</label><value>2024-05-01</value></sys>" +
            "<sys><id>SCPUCLK</id><label>CPU Clock</label><value>4200</value></sys>" +
            "<sys><id>SCPUUTI</id><label>CPU Utilization</label><value>12</value></sys>" +
            "<sys><id>SCPUMUL</id><label>CPU Multiplier</label><value>42.0</value></sys>" +
            "<temp><id>TCPUPKG</id><label>CPU Package</label><value>55</value></temp>\r\n" +
            "<volt><id>VCPU</id> <label>CPU Core</label><value>1,215</value></volt>" +
            "<curr><id>CCPU</id><label>CPU</label><value>30</value></curr>" +
            "<pwr><id>PCPUPKG</id><label>CPU Package</label><value>88.4</value></pwr>" +
            "<fan><id>FCPU</id><label>CPU</label><value>1200</value></fan>" +
            "<duty><id>DCPU</id><label>CPU</label><value>40</value></duty>";
        Assert.Equal(
        [
            new R("AIDA64", "System", "CPU Clock", 4200, "MHz"),
            new R("AIDA64", "System", "CPU Utilization", 12, "%"),
            new R("AIDA64", "System", "CPU Multiplier", 42, ""),
            new R("AIDA64", "Temperatures", "CPU Package", 55, "°C"),
            new R("AIDA64", "Voltages", "CPU Core", 1.215, "V"),
            new R("AIDA64", "Currents", "CPU", 30, "A"),
            new R("AIDA64", "Power", "CPU Package", 88.4, "W"),
            new R("AIDA64", "Fans", "CPU", 1200, "RPM"),
            new R("AIDA64", "Fan duty", "CPU", 40, "%"),
        ], Sensors.ParseAida(text));
    }

    /// <summary>
    /// PickCpu returns (Temp, Power, Vcore). Voltage follows the same preference: Core (SVI2 TFN)
    /// wins over the earlier SoC reading.
    /// </summary>
    [Fact]
    public void CpuFiguresComeFromThePreferredLabelOfTheRightUnit()
    {
        // AMD through LHM beside a motherboard probe: the package label beats the earlier "CPU",
        // and a package power of 0 (no data) gives way to the next label.
        Assert.Equal((62.0, 30.0, 1.2), Sensors.PickCpu(
        [
            new R("AIDA64", "Temperatures", "CPU", 45, "°C"),
            new R("LibreHardwareMonitor", "AMD Ryzen 7", "Core (Tctl/Tdie)", 62, "°C"),
            new R("HWiNFO", "CPU", "CPU Package Power", 0, "W"),
            new R("LibreHardwareMonitor", "AMD Ryzen 7", "Package", 30, "W"),
            new R("LibreHardwareMonitor", "Board", "SoC (SVI2 TFN)", 0.9, "V"),
            new R("LibreHardwareMonitor", "AMD Ryzen 7", "Core (SVI2 TFN)", 1.2, "V"),
        ]));
        // Intel through LHM names temperature and power alike; the unit tells them apart, and
        // among equal labels the earlier source wins.
        Assert.Equal((70.0, 35.5, 1.1), Sensors.PickCpu(
        [
            new R("LibreHardwareMonitor", "Intel Core i7", "CPU Package", 35.5, "W"),
            new R("LibreHardwareMonitor", "Intel Core i7", "CPU Package", 70, "°C"),
            new R("LibreHardwareMonitor", "Intel Core i7", "CPU Package", 72, "°C"),
            new R("LibreHardwareMonitor", "Intel Core i7", "CPU Core", 1.1, "V"),
        ]));
        // With no CPU temperature, power or voltage, all three come back NaN.
        var none = Sensors.PickCpu([new R("AIDA64", "Fans", "CPU", 1200, "RPM"), new R("AIDA64", "Power", "GPU", 150, "W")]);
        Assert.True(double.IsNaN(none.Temp) && double.IsNaN(none.Power) && double.IsNaN(none.Vcore));
    }
}
