// A plain stand-in for the NXT brick, a device these machines lack: it answers the brick's
// direct and system commands on a pseudo terminal, from values given at its start.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public class Brick
{
    private const int O_RDWR_NOCTTY = 0x102;

    [DllImport("libc.so.6")]
    private static extern int posix_openpt(int vFlags);

    [DllImport("libc.so.6")]
    private static extern int grantpt(int vFd);

    [DllImport("libc.so.6")]
    private static extern int unlockpt(int vFd);

    [DllImport("libc.so.6")]
    private static extern IntPtr ptsname(int vFd);

    [DllImport("libc.so.6")]
    private static extern int open(string vPath, int vFlags);

    private FileStream lMaster;
    private string lName;
    private int[] lIn;
    private int[] lRot;
    private int[] lType = new int[4];
    private int[] lMode = new int[4];

    /// <summary>
    /// dotnet run --project stubs -- LINK NAME IN0 IN1 IN2 IN3 ROT0 ROT1 ROT2
    /// </summary>
    public static void Main(string[] vArgs)
    {
        int[] lValues = Array.ConvertAll(vArgs[2..], int.Parse);
        new Brick(vArgs[0], vArgs[1], lValues[..4], lValues[4..]);
        Console.WriteLine("Stand-in brick " + vArgs[1] + " ready on " + vArgs[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Opens a pseudo terminal, makes vLink a symbolic link to its slave side and answers on a
    /// background thread. The slave side stays open here, so that links can come and go.
    /// </summary>
    public Brick(string vLink, string vName, int[] vIn, int[] vRot)
    {
        lName = vName;
        lIn = vIn;
        lRot = vRot;
        int lFd = posix_openpt(O_RDWR_NOCTTY);
        grantpt(lFd);
        unlockpt(lFd);
        string lSlave = Marshal.PtrToStringAnsi(ptsname(lFd));
        open(lSlave, O_RDWR_NOCTTY);
        File.Delete(vLink);
        File.CreateSymbolicLink(vLink, lSlave);
        lMaster = new FileStream(new SafeFileHandle(lFd, true), FileAccess.ReadWrite, 1);
        new Thread(serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The sensor type that SETINPUTMODE last set for the port.
    /// </summary>
    public int getSensorType(int vPort)
    {
        return lType[vPort];
    }

    private void serve()
    {
        byte[] lLength = new byte[2];
        while (true)
        {
            lMaster.ReadExactly(lLength);
            byte[] lCommand = new byte[lLength[0] | lLength[1] << 8];
            lMaster.ReadExactly(lCommand);
            byte[] lReply = answer(lCommand);
            lMaster.Write(new byte[] { (byte)lReply.Length, (byte)(lReply.Length >> 8) });
            lMaster.Write(lReply);
            lMaster.Flush();
        }
    }

    /// <summary>
    /// A reply: 0x02, the command byte, a status byte (0 = success), then the command's values.
    /// </summary>
    private byte[] answer(byte[] vCommand)
    {
        byte[] lReply;
        switch (vCommand[1])
        {
            case 0x9B:
                lReply = new byte[33];
                Encoding.UTF8.GetBytes(lName).CopyTo(lReply, 3);
                break;
            case 0x98:
                lName = Encoding.UTF8.GetString(vCommand, 2, 16).Split('\0')[0];
                lReply = new byte[3];
                break;
            case 0x05:
            case 0x07:
            case 0x0F:
            case 0x10:
                lReply = new byte[vCommand[1] == 0x07 ? 16 : vCommand[1] == 0x10 ? 20 : 3];
                if (vCommand[2] > 3)
                {
                    lReply[2] = 0xC0;
                }
                else if (vCommand[1] == 0x05)
                {
                    lType[vCommand[2]] = vCommand[3];
                    lMode[vCommand[2]] = vCommand[4];
                }
                else if (vCommand[1] == 0x07)
                {
                    int lRaw = lIn[vCommand[2]];
                    int lMod = lMode[vCommand[2]];
                    lReply[3] = vCommand[2];
                    lReply[4] = 1;
                    lReply[6] = (byte)lType[vCommand[2]];
                    lReply[7] = (byte)lMod;
                    BitConverter.TryWriteBytes(lReply.AsSpan(8), (ushort)lRaw);
                    BitConverter.TryWriteBytes(lReply.AsSpan(12), (short)(lMod == 0x20 ? (lRaw < 512 ? 1 : 0) : lMod == 0x80 ? lRaw * 100 / 1023 : lRaw));
                }
                else if (vCommand[1] == 0x10)
                {
                    lReply[3] = 1;
                    lReply[4] = (byte)lIn[vCommand[2]];
                }
                break;
            case 0x06:
                lReply = new byte[25];
                if (vCommand[2] > 2)
                {
                    lReply[2] = 0xC0;
                }
                else
                {
                    lReply[3] = vCommand[2];
                    BitConverter.TryWriteBytes(lReply.AsSpan(21), lRot[vCommand[2]]);
                }
                break;
            default:
                lReply = new byte[3];
                lReply[2] = 0xBE;
                break;
        }
        lReply[0] = 0x02;
        lReply[1] = vCommand[1];
        return lReply;
    }
}
