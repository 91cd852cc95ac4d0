// Stand-in for a wireless tool's serial line: a pseudo-terminal pair opened through libc; not a serial driver.
using System;
using System.Runtime.InteropServices;

namespace WirelessToolDevice
{
    /// <summary>
    /// The device side (master) of a raw pseudo-terminal, non-blocking; path is the port to open.
    /// </summary>
    public sealed unsafe class Pty : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte* termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte* termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte* termios);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte* buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte* buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);

        private readonly int m_Fd;

        public Pty()
        {
            m_Fd = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            var termios = stackalloc byte[256];
            if (m_Fd < 0 || grantpt(m_Fd) != 0 || unlockpt(m_Fd) != 0 || tcgetattr(m_Fd, termios) != 0)
            {
                throw new InvalidOperationException($"Cannot open a pseudo-terminal (errno {Marshal.GetLastPInvokeError()}).");
            }
            // Raw mode on the pair, so bytes pass unchanged.
            cfmakeraw(termios);
            tcsetattr(m_Fd, 0, termios);
            path = Marshal.PtrToStringAnsi(ptsname(m_Fd));
        }

        public string path { get; }

        /// <summary>
        /// Returns the bytes waiting, or 0 when there are none or no port side is open.
        /// </summary>
        public int Read(byte[] buffer)
        {
            fixed (byte* p = buffer)
            {
                return (int) Math.Max(0, read(m_Fd, p, buffer.Length));
            }
        }

        /// <summary>
        /// Bytes that do not fit the line's buffer are dropped, as on a line nobody reads.
        /// </summary>
        public void Write(byte[] data)
        {
            fixed (byte* p = data)
            {
                write(m_Fd, p, data.Length);
            }
        }

        public void Dispose()
        {
            close(m_Fd);
        }
    }
}
