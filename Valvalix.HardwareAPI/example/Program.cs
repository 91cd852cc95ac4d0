/*
 * Builds the tool and discovery protocol definition and writes it as XML to the first path and as
 * JSON to the second. It then reads each file back with the matching reader and prints its host
 * and device message types and usage patterns, so the two formats can be compared side by side.
 * With fewer than two paths it prints a usage line and returns 1.
 */
using System;
using System.IO;
using Valvalix.HardwareAPI.Protocol;

if (args.Length < 2)
{
    Console.WriteLine("usage: ProtocolExample <protocol.xml> <protocol.json>");
    return 1;
}

// The tool and discovery protocol, built with the library's own providers and generators.
var discovery = new DiscoveryHeaderTypeProvider(new WakeupHeaderTypeProvider());
var tool = new ToolHeaderTypeProvider(discovery);
var builder = new ProtocolDefinitionBuilder();
foreach (var header in new[] { tool.deviceWakeup, tool.toolInfo, tool.toolError, tool.toolState, tool.toolStatus })
    builder.AddHeaderType(header);
new DiscoveryMessageTypeGenerator(discovery).Generate(builder);
new ToolInfoMessageTypeGenerator(discovery).Generate(builder);
new ToolMessageTypeGenerator(tool).Generate(builder);
new ToolUsagePatternGenerator(tool).Generate(builder);
var protocol = builder.GetProtocolDefinition();

// File.Create truncates an existing file, and each stream is closed before the file is read back.
using (var file = File.Create(args[0]))
    new XmlProtocolDefinitionWriter().Write(protocol, file);
using (var file = File.Create(args[1]))
    new JsonProtocolDefinitionWriter().Write(protocol, file);

Print(args[0], new XmlProtocolDefinitionReader());
Print(args[1], new JsonProtocolDefinitionReader());
return 0;

// Opens the file, reads it through the given reader, closes it and then prints the result.
static void Print(string path, IProtocolDefinitionReader reader)
{
    ProtocolDefinition read;
    using (var file = File.OpenRead(path))
        read = reader.Read(file);
    Console.WriteLine($"{path}:");
    foreach (var messageType in read.hostMessageTypes)
        Console.WriteLine($"  host    {messageType}");
    foreach (var messageType in read.deviceMessageTypes)
        Console.WriteLine($"  device  {messageType}");
    foreach (var usagePattern in read.usagePatterns)
        Console.WriteLine($"  pattern {usagePattern}");
}
