// Stand-in device host: see TerminalDevice.cs. One process is one device.
using HipaaTranslator.Host;

var output = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
var device = TerminalDevice.Start(HostOptions.Parse(args), output);
device.Run(Console.In);
