// Writes the XML that ExportToXML returns for true to standard output.
System.Console.Write(Exporter.ExportClass.ExportToXML(true));
