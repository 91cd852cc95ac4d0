using System;
using System.IO;
using System.Linq;

namespace Valvalix.IO.Ports
{
    /// <summary>
    /// A serial port whose port list also holds the existing paths named in VALVALIX_SERIAL_PORTS
    /// (separated by Path.PathSeparator), such as a pseudo-terminal that the OS does not list.
    /// </summary>
    public class SerialPort : System.IO.Ports.SerialPort
    {
        public SerialPort(string portName) : base(portName)
        {
        }

        /// <summary>
        /// Opens the port; one that is not there fails with the IOException that the OS gave, which
        /// System.IO.Ports wraps in an UnauthorizedAccessException on this OS.
        /// </summary>
        public new void Open()
        {
            try
            {
                base.Open();
            }
            catch (UnauthorizedAccessException e) when (e.InnerException is IOException && !File.Exists(PortName))
            {
                throw e.InnerException;
            }
        }

        public static new string[] GetPortNames()
        {
            var extra = (Environment.GetEnvironmentVariable("VALVALIX_SERIAL_PORTS") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Where(File.Exists);
            return System.IO.Ports.SerialPort.GetPortNames().Concat(extra).Distinct().ToArray();
        }
    }
}
