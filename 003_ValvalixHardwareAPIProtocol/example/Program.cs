System.Console.WriteLine("usage: ProtocolExample <protocol.xml> <protocol.json>");
