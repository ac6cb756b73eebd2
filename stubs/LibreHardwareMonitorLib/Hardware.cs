// A plain stand-in for LibreHardwareMonitorLib, which no registry here serves: only the members
// Exporter calls, reading the sensors Linux shows below the folder HARDWARE_ROOT names ("/" if unset).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, Memory, Gpu, Controller, Storage, Network, Psu, Battery, SuperIO }

    /// <summary>
    /// The library's SensorType has many more kinds, such as Clock and Data; this stub has only
    /// these six.
    /// </summary>
    public enum SensorType { Voltage, Current, Power, Temperature, Fan, Load }

    /// <summary>
    /// Empty in this stub; the library's IParameter carries members such as Name and Value.
    /// </summary>
    public interface IParameter
    {
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    /// <summary>
    /// The library's IComputer offers more than Traverse, such as Accept; this stub declares only
    /// Traverse.
    /// </summary>
    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface ISensor
    {
        string Identifier { get; }
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Identifier { get; }
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    internal class Sensor : ISensor
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; set; }
        public Func<float> Read { get; set; }
    }

    internal class Hardware : IHardware
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public HardwareType HardwareType { get; set; }
        public IHardware[] SubHardware { get; set; } = new IHardware[0];
        public ISensor[] Sensors { get; set; } = new ISensor[0];

        public void Update()
        {
            foreach (Sensor sensor in Sensors)
                sensor.Value = sensor.Read();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    public class Computer : IComputer
    {
        // Indexed by HardwareType: the chip names of each group; other chips are SuperIO.
        private static readonly string[] ChipGroups =
            { "", "coretemp k10temp", "", "amdgpu nouveau", "corsaircpro nzxtsmart2", "nvme drivetemp", "igb ixgbe", "corsairpsu", "BAT0 BAT1" };

        // Indexed by SensorType: the file prefix of each kind and what its value is divided by.
        private static readonly string[] Kinds = { "in", "curr", "power", "temp", "fan" };
        private static readonly float[] Divisors = { 1000, 1000, 1000000, 1000, 1 };

        private bool open;

        public bool IsMotherboardEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        private static string ReadText(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public void Open()
        {
            if (open)
                return;
            open = true;
            var root = Environment.GetEnvironmentVariable("HARDWARE_ROOT") ?? "/";
            // Indexed by HardwareType; chips under the motherboard (SuperIO) go with it.
            var enabled = new[] { IsMotherboardEnabled, IsCpuEnabled, IsMemoryEnabled, IsGpuEnabled, IsControllerEnabled,
                IsStorageEnabled, IsNetworkEnabled, IsPsuEnabled, IsBatteryEnabled, IsMotherboardEnabled };
            var boardChips = new List<IHardware>();
            var hwmon = Path.Combine(root, "sys/class/hwmon");
            foreach (var chip in (Directory.Exists(hwmon) ? Directory.GetDirectories(hwmon) : new string[0]).OrderBy(c => c, StringComparer.Ordinal))
            {
                var name = ReadText(Path.Combine(chip, "name"));
                var group = Array.FindIndex(ChipGroups, names => names.Split(' ').Contains(name));
                var type = group < 0 ? HardwareType.SuperIO : (HardwareType)group;
                if (!enabled[(int)type])
                    continue;
                var id = "/hwmon/" + Path.GetFileName(chip);
                var sensors = new List<ISensor>();
                foreach (var input in Directory.GetFiles(chip, "*_input").OrderBy(i => i, StringComparer.Ordinal))
                {
                    var key = Path.GetFileName(input).Replace("_input", "");
                    var kind = Array.IndexOf(Kinds, key.TrimEnd("0123456789".ToCharArray()));
                    if (kind >= 0)
                        sensors.Add(new Sensor
                        {
                            Identifier = id + "/" + key,
                            Name = ReadText(Path.Combine(chip, key + "_label")) ?? key,
                            SensorType = (SensorType)kind,
                            Read = () => float.Parse(File.ReadAllText(input), CultureInfo.InvariantCulture) / Divisors[kind]
                        });
                }
                var hardware = new Hardware { Identifier = id, Name = name, HardwareType = type, Sensors = sensors.ToArray() };
                (type == HardwareType.SuperIO ? boardChips : Hardware).Add(hardware);
            }
            if (IsMotherboardEnabled)
                Hardware.Insert(0, new Hardware
                {
                    Identifier = "/motherboard",
                    Name = ReadText(Path.Combine(root, "sys/class/dmi/id/board_name")) ?? "Motherboard",
                    HardwareType = HardwareType.Motherboard,
                    SubHardware = boardChips.ToArray()
                });
            if (!IsMemoryEnabled)
                return;
            // The library's memory hardware also has data sensors for used and available memory;
            // this stub gives only this load sensor.
            var load = new Sensor { Identifier = "/ram/load", Name = "Memory", SensorType = SensorType.Load };
            load.Read = () =>
            {
                var info = File.ReadAllLines(Path.Combine(root, "proc/meminfo")).ToDictionary(line => line.Split(':')[0],
                    line => float.Parse(line.Split(':')[1].Replace("kB", ""), CultureInfo.InvariantCulture));
                return 100 * (info["MemTotal"] - info["MemAvailable"]) / info["MemTotal"];
            };
            Hardware.Add(new Hardware { Identifier = "/ram", Name = "Memory", HardwareType = HardwareType.Memory, Sensors = new ISensor[] { load } });
        }

        /// <summary>
        /// Only empties the list in this stub; the library also closes each piece of hardware it
        /// opened.
        /// </summary>
        public void Close()
        {
            Hardware.Clear();
            open = false;
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in Hardware)
                hardware.Accept(visitor);
        }
    }
}
