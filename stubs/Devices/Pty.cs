// Stand-in for the serial cable to a device: a pseudo-terminal. The device side keeps the master;
// the program opens the slave path (/dev/pts/N) as its serial port.
using System;
using System.Runtime.InteropServices;

sealed class Pty
{
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] static extern int ioctl(int fd, ulong request, out int value);

    const int O_RDWR = 2, O_NOCTTY = 0x100;
    readonly int _master, _slave;
    public readonly string Path;

    public Pty()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new InvalidOperationException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        Path = Marshal.PtrToStringAnsi(ptsname(_master));
        // One slave end stays open here, so the master never reads EIO while the program has the
        // port closed; it is set raw so bytes pass unchanged (no echo, no line editing).
        _slave = open(Path, O_RDWR | O_NOCTTY);
        byte[] termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
    }

    /// <summary>Blocks until bytes come from the program; returns how many.</summary>
    public int Read(byte[] buffer)
    {
        return (int)read(_master, buffer, buffer.Length);
    }

    /// <summary>Bytes sent to the program that it has not read yet (FIONREAD on the slave).</summary>
    public int Pending
    {
        get { ioctl(_slave, 0x541B, out int count); return count; }
    }

    public void Write(byte[] data)
    {
        lock (this)
            write(_master, data, data.Length);
    }
}
