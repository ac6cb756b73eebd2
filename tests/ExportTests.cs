/*
 * Builds fake Linux hardware trees in temporary folders, points the process-wide HARDWARE_ROOT
 * variable at each, and checks the XML that ExportClass.ExportToXML returns. Machine must run
 * first in each test, since it creates the root, writes the memory figures and sets the variable
 * through which Chip's files are later read. Tests that call ExportClass directly share whatever
 * it keeps between calls, while ExportWithConfig loads a separate copy of the assembly beside a
 * config file.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using Exporter;
using Xunit;

public class ExportTests
{
    /// <summary>
    /// The file gives 1000 kB total and 250 kB available, so the memory load is 100 * (1000 - 250)
    /// / 1000 = 75, the 75.0 the first test expects; the hwmon folder is left for Chip to create.
    /// </summary>
    private static string Machine()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "proc"));
        File.WriteAllText(Path.Combine(root, "proc/meminfo"), "MemTotal: 1000 kB\nMemAvailable: 250 kB\n");
        Environment.SetEnvironmentVariable("HARDWARE_ROOT", root);
        return root;
    }

    /// <summary>
    /// No _label file is written, so each sensor is named by its file key, such as in0.
    /// </summary>
    private static void Chip(string root, string folder, string name, string input, string value)
    {
        var chip = Path.Combine(root, "sys/class/hwmon", folder);
        Directory.CreateDirectory(chip);
        File.WriteAllText(Path.Combine(chip, "name"), name);
        File.WriteAllText(Path.Combine(chip, input), value);
    }

    [Fact]
    public void ExportsSubHardwareBeforeSensorsWithFormattedValues()
    {
        var root = Machine();
        // nct6775 matches no chip group, so it counts as SuperIO and appears as subhardware of the
        // motherboard, named Motherboard because no board_name file exists.
        Chip(root, "hwmon0", "nct6775", "in0_input", "1234");
        // Inputs are taken in ordinal file order, so in0 precedes temp1; 1234 / 1000 gives 1.234
        // volts and 45670 / 1000 gives 45.67 degrees, which the expected text shows as 45.7.
        File.WriteAllText(Path.Combine(root, "sys/class/hwmon/hwmon0/temp1_input"), "45670");

        Assert.Equal("<hardware>\n<id>/motherboard</id><name>Motherboard</name><type>Motherboard</type>\n"
            + "<subhardware>\n<id>/hwmon/hwmon0</id><name>nct6775</name><type>SuperIO</type>\n"
            + "<sensor><id>/hwmon/hwmon0/in0</id><name>in0</name><type>Voltage</type><value>1.234</value></sensor>\n"
            + "<sensor><id>/hwmon/hwmon0/temp1</id><name>temp1</name><type>Temperature</type><value>45.7</value></sensor>\n"
            + "</subhardware>\n</hardware>\n"
            + "<hardware>\n<id>/ram</id><name>Memory</name><type>Memory</type>\n"
            + "<sensor><id>/ram/load</id><name>Memory</name><type>Load</type><value>75.0</value></sensor>\n</hardware>\n",
            ExportClass.ExportToXML(true));
    }

    [Fact]
    public void UninitDecidesWhetherTheNextCallFindsHardwareAnew()
    {
        var root = Machine();
        // This call passes true, and the next assertion relies on it: the chip added afterwards is
        // still found by the following call.
        ExportClass.ExportToXML(true);
        Chip(root, "hwmon0", "coretemp", "temp1_input", "40000");
        Assert.Contains("coretemp", ExportClass.ExportToXML(false));

        // Added after a call with false, so the next call is expected to miss k10temp while still
        // reading coretemp's changed value, 41000 / 1000 = 41.0.
        Chip(root, "hwmon1", "k10temp", "temp1_input", "50000");
        File.WriteAllText(Path.Combine(root, "sys/class/hwmon/hwmon0/temp1_input"), "41000");
        var xml = ExportClass.ExportToXML(true);
        Assert.Contains("<value>41.0</value>", xml);
        Assert.DoesNotContain("k10temp", xml);
    }

    private static string ExportWithConfig(string config)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var copy = Path.Combine(folder, "Exporter.dll");
        File.Copy(typeof(ExportClass).Assembly.Location, copy);
        File.WriteAllText(Path.Combine(folder, "Exporter.config"), config);
        // A new load context gives the copy its own ExportClass type and statics, and the test
        // expects it to read the Exporter.config written beside the copy.
        var exporter = new AssemblyLoadContext(null).LoadFromAssemblyPath(copy).GetType("Exporter.ExportClass");
        return (string)exporter.GetMethod("ExportToXML").Invoke(null, new object[] { true });
    }

    [Fact]
    public void ConfigTurnsGroupsOnAndOff()
    {
        Chip(Machine(), "hwmon0", "BAT0", "in0_input", "12000");
        // Memory is turned off and battery on, so BAT0 appears as Battery hardware and no Memory
        // entry is written.
        var xml = ExportWithConfig("<config><memory>false</memory><battery>true</battery></config>");
        Assert.Contains("<name>BAT0</name><type>Battery</type>", xml);
        Assert.DoesNotContain("Memory", xml);
    }

    [Fact]
    public void ConfigValueThatDoesNotParseEndsReading()
    {
        Chip(Machine(), "hwmon0", "BAT0", "in0_input", "12000");
        // cpu holds no, which the test name says does not parse; reading is expected to stop
        // there, so battery still counts but the later motherboard false is ignored and the
        // motherboard remains.
        var xml = ExportWithConfig("<config><battery>true</battery><cpu>no</cpu><motherboard>false</motherboard></config>");
        Assert.Contains("BAT0", xml);
        Assert.Contains("Motherboard", xml);
    }
}
