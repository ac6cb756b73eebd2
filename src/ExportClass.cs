/*
 * Builds one shared LibreHardwareMonitor Computer in the static constructor, with default hardware
 * groups that an Exporter.config XML file beside the assembly may override. Each export call opens
 * that Computer, refreshes every hardware node through a visitor, and writes hardware, subhardware
 * and sensor readings into an XML-like text fragment. The caller decides whether the Computer is
 * closed afterwards, and the next call opens it again.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using LibreHardwareMonitor.Hardware;

namespace Exporter
{
    public static class ExportClass
    {
        /// <summary>
        /// Static state shared by every call. The static constructor creates and configures it
        /// before any member runs.
        /// </summary>
        private static Computer computer;

        private static void LoadConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The config file is looked up in the executing assembly's folder, not the working
                // directory. If the file is missing, the XML is bad, or a value fails bool.Parse,
                // the catch below swallows the error. Flags set before the failure keep their new
                // values and the rest keep their defaults.
                doc.Load(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Exporter.config"));
                var parent = doc.DocumentElement;
                if (parent != null)
                    foreach (XmlNode child in parent.ChildNodes)
                        switch (child.Name)
                        {
                            // Element names are matched exactly and case-sensitively, and
                            // unrecognized ones are ignored. Each inner text must be something
                            // bool.Parse accepts, such as true or False.
                            case "motherboard":
                                computer.IsMotherboardEnabled = bool.Parse(child.InnerText);
                                break;
                            case "cpu":
                                computer.IsCpuEnabled = bool.Parse(child.InnerText);
                                break;
                            case "memory":
                                computer.IsMemoryEnabled = bool.Parse(child.InnerText);
                                break;
                            case "gpu":
                                computer.IsGpuEnabled = bool.Parse(child.InnerText);
                                break;
                            case "controller":
                                computer.IsControllerEnabled = bool.Parse(child.InnerText);
                                break;
                            case "storage":
                                computer.IsStorageEnabled = bool.Parse(child.InnerText);
                                break;
                            case "network":
                                computer.IsNetworkEnabled = bool.Parse(child.InnerText);
                                break;
                            case "psu":
                                computer.IsPsuEnabled = bool.Parse(child.InnerText);
                                break;
                            case "battery":
                                computer.IsBatteryEnabled = bool.Parse(child.InnerText);
                                break;
                        }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The defaults enable only motherboard, CPU, memory and GPU. LoadConfig must run after the
        /// Computer exists because it writes to its flags.
        /// </summary>
        static ExportClass()
        {
            // set default value
            computer = new Computer
            {
                IsMotherboardEnabled = true,
                IsCpuEnabled = true,
                IsMemoryEnabled = true,
                IsGpuEnabled = true,
                IsControllerEnabled = false,
                IsStorageEnabled = false,
                IsNetworkEnabled = false,
                IsPsuEnabled = false,
                IsBatteryEnabled = false
            };
            // process config file
            LoadConfig();
        }

        private static string GetSensorValue(ISensor sensor)
        {
            // Voltage and current get three decimals and everything else gets one, so 1.23456 V
            // gives "1.235" and 45.67 gives "45.7". A null Value formats as an empty string. The
            // current culture decides the decimal separator.
            if (sensor.SensorType == SensorType.Voltage || sensor.SensorType == SensorType.Current)
                return string.Format("{0:F3}", sensor.Value);
            return string.Format("{0:F1}", sensor.Value);
        }

        /// <summary>
        /// When bUninit is false, the Computer stays open between calls.
        /// </summary>
        public static string ExportToXML(bool bUninit)
        {
            // start monitoring
            computer.Open();

            // do update
            computer.Accept(new UpdateVisitor());

            // retrieve data
            var smcString = "";
            // Each hardware block lists its subhardware blocks first, then its own sensors.
            // Sensors of deeper nesting levels are not written.
            foreach (var hardware in computer.Hardware)
            {
                smcString += "<hardware>\n";
                smcString += string.Format("<id>{0}</id><name>{1}</name><type>{2}</type>\n", hardware.Identifier, hardware.Name, hardware.HardwareType);
                foreach (var subhardware in hardware.SubHardware)
                {
                    smcString += "<subhardware>\n";
                    smcString += string.Format("<id>{0}</id><name>{1}</name><type>{2}</type>\n", subhardware.Identifier, subhardware.Name, subhardware.HardwareType);
                    foreach (var sensor in subhardware.Sensors) 
                        smcString += string.Format("<sensor><id>{0}</id><name>{1}</name><type>{2}</type><value>{3}</value></sensor>\n", sensor.Identifier, sensor.Name, sensor.SensorType, GetSensorValue(sensor));
                    smcString += "</subhardware>\n";
                }
                foreach (var sensor in hardware.Sensors)
                    smcString += string.Format("<sensor><id>{0}</id><name>{1}</name><type>{2}</type><value>{3}</value></sensor>\n", sensor.Identifier, sensor.Name, sensor.SensorType, GetSensorValue(sensor));
                smcString += "</hardware>\n";
            }

            // close monitor
            if (bUninit)
                computer.Close();

            // return the string
            return smcString;
        }

        /// <summary>
        /// VisitComputer passes the visitor to each top-level hardware node through Traverse.
        /// VisitHardware calls Update and then recurses into the subhardware, so every level is
        /// refreshed before ExportToXML reads it. The sensor and parameter visits do nothing
        /// because their values come from the hardware Update calls.
        /// </summary>
        public class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }
            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (IHardware subHardware in hardware.SubHardware) 
                    subHardware.Accept(this);
            }
            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }
    }
}
