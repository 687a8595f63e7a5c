using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;

namespace Comm
{
    /// <summary>
    /// The link to the brick over a serial (Bluetooth) port, in NXT direct and system commands.
    /// Block keeps it in unmanaged memory, so the open SerialPort is held behind a GCHandle.
    /// </summary>
    public unsafe struct SerialCommunication
    {
        private IntPtr lPort;

        public SerialCommunication* Construct()
        {
            lPort = IntPtr.Zero;
            fixed (SerialCommunication* lThis = &this)
            {
                return lThis;
            }
        }

        public void Destruct()
        {
            disconnect();
        }

        /// <summary>
        /// Opens the serial port that the environment setting NXT_PORT names.
        /// </summary>
        public bool connect()
        {
            disconnect();
            string lName = Environment.GetEnvironmentVariable("NXT_PORT");
            if (lName == null)
            {
                return false;
            }
            SerialPort lSerial = new SerialPort(lName);
            lSerial.ReadTimeout = 1000;
            try
            {
                lSerial.Open();
            }
            catch (Exception)
            {
                return false;
            }
            lPort = GCHandle.ToIntPtr(GCHandle.Alloc(lSerial));
            return true;
        }

        public bool connectBluetooth()
        {
            return connectBluetooth(null);
        }

        /// <summary>
        /// Connects, then asks the brick for its device info; with vName the brick's name must
        /// match it.
        /// </summary>
        public bool connectBluetooth(sbyte* vName)
        {
            if (!connect())
            {
                return false;
            }
            byte[] lReply = sendCommand(new byte[] { 0x01, 0x9B });
            if (lReply != null && lReply[2] == 0
                && (vName == null || Encoding.UTF8.GetString(lReply, 3, 15).Split('\0')[0] == new string(vName)))
            {
                return true;
            }
            disconnect();
            return false;
        }

        public void disconnect()
        {
            if (lPort != IntPtr.Zero)
            {
                GCHandle lHandle = GCHandle.FromIntPtr(lPort);
                ((SerialPort)lHandle.Target).Close();
                lHandle.Free();
                lPort = IntPtr.Zero;
            }
        }

        /// <summary>
        /// SETBRICKNAME: at most 15 characters, NUL-padded to 16 bytes.
        /// </summary>
        public void setName(sbyte* vName)
        {
            byte[] lCommand = new byte[18];
            lCommand[0] = 0x01;
            lCommand[1] = 0x98;
            for (int i = 0; i < 15 && vName[i] != 0; i++)
            {
                lCommand[2 + i] = (byte)vName[i];
            }
            sendCommand(lCommand);
        }

        /// <summary>
        /// SETINPUTMODE: true when the brick accepted the type and mode for the port.
        /// </summary>
        public bool setInputMode(int vPort, int vType, int vMode)
        {
            byte[] lReply = sendCommand(new byte[] { 0x00, 0x05, (byte)vPort, (byte)vType, (byte)vMode });
            return lReply != null && lReply[2] == 0;
        }

        /// <summary>
        /// GETINPUTVALUES: the port's scaled value, or -1.
        /// </summary>
        public int getInputValue(int vPort)
        {
            byte[] lReply = sendCommand(new byte[] { 0x00, 0x07, (byte)vPort });
            if (lReply == null || lReply[2] != 0)
            {
                return -1;
            }
            return BitConverter.ToInt16(lReply, 12);
        }

        /// <summary>
        /// The ultrasonic sensor's distance in cm over the port's I2C bus: LSWRITE of its first
        /// distance register, then LSREAD, asked again while pending (0x20); -1 on failure.
        /// </summary>
        public int getDistance(int vPort)
        {
            byte[] lReply = sendCommand(new byte[] { 0x00, 0x0F, (byte)vPort, 2, 1, 0x02, 0x42 });
            if (lReply == null || lReply[2] != 0)
            {
                return -1;
            }
            do
            {
                lReply = sendCommand(new byte[] { 0x00, 0x10, (byte)vPort });
            }
            while (lReply != null && lReply[2] == 0x20);
            if (lReply == null || lReply[2] != 0)
            {
                return -1;
            }
            return lReply[4];
        }

        /// <summary>
        /// GETOUTPUTSTATE: the port's rotation count, or -1.
        /// </summary>
        public int getRotationCount(int vPort)
        {
            byte[] lReply = sendCommand(new byte[] { 0x00, 0x06, (byte)vPort });
            if (lReply == null || lReply[2] != 0)
            {
                return -1;
            }
            return BitConverter.ToInt32(lReply, 21);
        }

        /// <summary>
        /// Sends a telegram, preceded by its length in 2 bytes, and returns the brick's reply, or
        /// null with no open link or when the brick does not answer in time.
        /// </summary>
        private byte[] sendCommand(byte[] vCommand)
        {
            if (lPort == IntPtr.Zero)
            {
                return null;
            }
            SerialPort lSerial = (SerialPort)GCHandle.FromIntPtr(lPort).Target;
            try
            {
                lSerial.Write(new byte[] { (byte)vCommand.Length, (byte)(vCommand.Length >> 8) }, 0, 2);
                lSerial.Write(vCommand, 0, vCommand.Length);
                byte[] lLength = new byte[2];
                lSerial.BaseStream.ReadExactly(lLength);
                byte[] lReply = new byte[lLength[0] | lLength[1] << 8];
                lSerial.BaseStream.ReadExactly(lReply);
                return lReply;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
