/*
 * Wraps a native serial link in a Block that owns it. The Block hands the same link pointer to the
 * Sensor and Motor objects it registers on numbered ports. Block allocates and constructs the
 * link, connects it by serial or Bluetooth, and keeps one map of sensors and one of motors keyed
 * by port. setSensor and setMotor copy the link pointer and the port into each device before
 * storing it. Sensor keeps a table from sensor type to a one-entry map, and switches its type for
 * light and color changes. Each class's Dispose(true) calls Destruct on the link pointer it holds,
 * and for registered devices that pointer is the Block's own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Comm;

namespace NXT.VB
{
    public partial class Sensor : IDisposable
    {
        /// <summary>
        /// Maps each sensor type number to a dictionary with exactly one entry; the constructor
        /// fills types 800 to 810 and getSensorMapping reads it.
        /// </summary>
        private Dictionary<int, Dictionary<int, int>> lSensorMapping;
        /// <summary>
        /// Null until setCommunication; the Sensor does not allocate this pointer, though Destroy
        /// destructs it.
        /// </summary>
        private unsafe SerialCommunication* lCommunication;

        /// <summary>
        /// Port given by Block.setSensor; -1 until then.
        /// </summary>
        private int lPort;
        /// <summary>
        /// -1 means no type yet, which makes Block.setSensor refuse the sensor.
        /// </summary>
        private int lSensorType;
        private bool lActiveLight;

        /// <summary>
        /// Builds eleven single-entry maps: type 802 maps key 1 to 32, type 805 maps key 11 to 0,
        /// and each other type maps its own key to 128.
        /// </summary>
        public unsafe Sensor()
        {
            Dictionary<int, int> lMapping = new Dictionary<int, int>();
            lSensorMapping = new Dictionary<int, Dictionary<int, int>>();
            lMapping.Add(5, 128);
            lSensorMapping.Add(800, lMapping);
            // A fresh dictionary is needed before each Add, because the outer map stores the
            // reference and reusing one would merge every entry into a single shared map.
            lMapping = new Dictionary<int, int>();
            lMapping.Add(6, 128);
            lSensorMapping.Add(801, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(1, 32);
            lSensorMapping.Add(802, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(7, 128);
            lSensorMapping.Add(803, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(8, 128);
            lSensorMapping.Add(804, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(11, 0);
            lSensorMapping.Add(805, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(13, 128);
            lSensorMapping.Add(806, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(14, 128);
            lSensorMapping.Add(807, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(15, 128);
            lSensorMapping.Add(808, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(16, 128);
            lSensorMapping.Add(809, lMapping);
            lMapping = new Dictionary<int, int>();
            lMapping.Add(17, 128);
            lSensorMapping.Add(810, lMapping);
            lPort = -1;
            lSensorType = -1;
            lCommunication = null;
        }

        /// <summary>
        /// Destructs the link pointer, which after Block.setSensor is the Block's own; the mapping
        /// table is disposed only if it implements IDisposable.
        /// </summary>
        private unsafe void Destroy()
        {
            SerialCommunication* lComm = lCommunication;
            if (lComm != null)
            {
                lComm->Destruct();
            }
            IDisposable dispose = lSensorMapping as IDisposable;
            if (dispose != null)
            {
                dispose.Dispose();
            }
        }

        /// <summary>
        /// Always returns 1; the port is not checked.
        /// </summary>
        public int setPort(int vPort)
        {
            lPort = vPort;
            return 1;
        }

        public unsafe int setCommunication(SerialCommunication* vCommunication)
        {
            lCommunication = vCommunication;
            return 1;
        }

        /// <summary>
        /// Returns null for a type not in the table, for example getSensorMapping(799), so callers
        /// must check the result.
        /// </summary>
        public Dictionary<int, int> getSensorMapping(int vSensorType)
        {
            Dictionary<int, int> lResult = null;
            lSensorMapping.TryGetValue(vSensorType, out lResult);
            return lResult;
        }

        public int getSensorType()
        {
            return lSensorType;
        }

        /// <summary>
        /// Only a sensor of type 801 changes, to 800; any other type, including -1, is left as it
        /// is.
        /// </summary>
        public void enableLight()
        {
            if (lSensorType == 801)
            {
                setSensorType(800);
            }
        }

        /// <summary>
        /// Only type 800 changes, to 801; every other type stays.
        /// </summary>
        public void disableLight()
        {
            if (lSensorType == 800)
            {
                setSensorType(801);
            }
        }

        /// <summary>
        /// Accepts only 806 to 810 inclusive, so changeColor(805) or changeColor(811) does nothing;
        /// asking for the current type also skips setSensorType.
        /// </summary>
        public void changeColor(int vColorValue)
        {
            if (vColorValue >= 806 && vColorValue <= 810)
            {
                if (lSensorType != vColorValue)
                {
                    setSensorType(vColorValue);
                }
            }
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class Motor : IDisposable
    {
        /// <summary>
        /// Null until Block.setMotor supplies the Block's pointer through setCommunication.
        /// </summary>
        private unsafe SerialCommunication* lCommunication;

        /// <summary>
        /// -1 until setPort; getRotationCount passes it to the link as it is.
        /// </summary>
        private int lPort;
        private bool lBrake;

        public Motor()
        {
            lPort = -1;
            lBrake = false;
        }

        public int setPort(int vPort)
        {
            lPort = vPort;
            return 1;
        }

        public unsafe int setCommunication(SerialCommunication* vCommunication)
        {
            lCommunication = vCommunication;
            return 1;
        }

        /// <summary>
        /// Reads the count from the link for lPort, so setCommunication must have been called
        /// first.
        /// </summary>
        public unsafe int getRotationCount()
        {
            return lCommunication->getRotationCount(lPort);
        }

        /// <summary>
        /// Destructs, which closes, the link handed in by setCommunication. Block.setMotor
        /// passes the Block's own pointer, which the Block keeps.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                SerialCommunication* lComm = lCommunication;
                if (lComm != null)
                {
                    lComm->Destruct();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class Block : IDisposable
    {
        /// <summary>
        /// Registered devices keyed by port, with at most one device per port.
        /// </summary>
        private Dictionary<int, Sensor> lSensorMap;
        private Dictionary<int, Motor> lMotorMap;

        /// <summary>
        /// Owned link: the constructor allocates 120 bytes of unmanaged memory and calls Construct
        /// on it.
        /// </summary>
        private unsafe SerialCommunication* lCommunication;

        //ctor
        public unsafe Block()
        {
            SerialCommunication* lMemory = (SerialCommunication*)Marshal.AllocHGlobal(120);
            bool lConstructed = false;
            SerialCommunication* lResult;
            // lConstructed turns true only after Construct returns, so if Construct throws, the
            // finally block frees the raw memory before the exception leaves the constructor.
            try
            {
                if (lMemory != null)
                {
                    lResult = lMemory->Construct();
                }
                else
                {
                    lResult = null;
                }
                lConstructed = true;
            }
            finally
            {
                if (!lConstructed)
                {
                    Marshal.FreeHGlobal((IntPtr)lMemory);
                }
            }
            lCommunication = lResult;
            lMotorMap = new Dictionary<int, Motor>();
            lSensorMap = new Dictionary<int, Sensor>();
        }

        /// <summary>
        /// Destructs, which closes, the link, and disposes the maps only if they implement
        /// IDisposable. The sensors and motors are not disposed here; they keep the link pointer,
        /// so its memory stays.
        /// </summary>
        private unsafe void Destroy()
        {
            SerialCommunication* lComm = lCommunication;
            if (lComm != null)
            {
                lComm->Destruct();
            }
            IDisposable dispose1 = lSensorMap as IDisposable;
            if (dispose1 != null)
            {
                dispose1.Dispose();
            }
            IDisposable dispose2 = lMotorMap as IDisposable;
            if (dispose2 != null)
            {
                dispose2.Dispose();
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool connect()
        {
            // Returns the link's result unchanged.
            return lCommunication->connect();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool connectBluetooth(string vName)
        {
            // The name is copied into unmanaged ANSI memory for the native call and freed as soon
            // as the call returns, so the link cannot use that pointer afterwards.
            IntPtr lNamePtr = Marshal.StringToHGlobalAnsi(vName);
            bool lResult = lCommunication->connectBluetooth((sbyte*)lNamePtr);
            Marshal.FreeHGlobal(lNamePtr);
            return lResult;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool connectBluetooth()
        {
            return lCommunication->connectBluetooth();
        }

        public unsafe int disconnect()
        {
            // Always returns 1, whatever the link does.
            lCommunication->disconnect();
            return 1;
        }

        //Sensor function
        public unsafe int setSensor(Sensor vSensor, int vSensorPort)
        {
            // A sensor still at type -1 is refused before anything is stored, so a type must be
            // set on it first.
            if (vSensor.getSensorType() == -1)
            {
                return -1;
            }
            // A port already in use returns -1 and leaves vSensor unchanged; otherwise the result
            // is whatever setSensorType returns once the link and port are set.
            if (lSensorMap.ContainsKey(vSensorPort) == false)
            {
                vSensor.setCommunication(lCommunication);
                vSensor.setPort(vSensorPort);
                lSensorMap.Add(vSensorPort, vSensor);
                return vSensor.setSensorType(vSensor.getSensorType());
            }
            return -1;
        }

        public int readSensor(int vSensorPort)
        {
            Sensor lSensor = null;
            // Returns -1 for an unregistered port, otherwise the sensor's getValue result.
            if (!lSensorMap.ContainsKey(vSensorPort))
            {
                return -1;
            }
            lSensorMap.TryGetValue(vSensorPort, out lSensor);
            return lSensor.getValue();
        }

        /// <summary>
        /// Removes only the map entry; the sensor keeps its port and link pointer, and the port can
        /// then take another sensor.
        /// </summary>
        public int remSensor(int vSensorPort)
        {
            if (!lSensorMap.ContainsKey(vSensorPort))
            {
                return -1;
            }
            lSensorMap.Remove(vSensorPort);
            return 1;
        }

        public Sensor getSensor(int vSensorPort)
        {
            Sensor lSensor = null;
            if (!lSensorMap.ContainsKey(vSensorPort))
            {
                return null;
            }
            lSensorMap.TryGetValue(vSensorPort, out lSensor);
            return lSensor;
        }

        //Motor function
        public unsafe int setMotor(Motor vMotor, int vMotorPort)
        {
            // The first motor on a port wins; a second setMotor on that port returns -1 without
            // touching vMotor.
            if (lMotorMap.ContainsKey(vMotorPort) == false)
            {
                vMotor.setCommunication(lCommunication);
                vMotor.setPort(vMotorPort);
                lMotorMap.Add(vMotorPort, vMotor);
                return 1;
            }
            return -1;
        }

        public int remMotor(int vMotorPort)
        {
            // As with remSensor, the removed motor keeps its port and link pointer.
            if (!lMotorMap.ContainsKey(vMotorPort))
            {
                return -1;
            }
            lMotorMap.Remove(vMotorPort);
            return 1;
        }

        public Motor getMotor(int vMotorPort)
        {
            Motor lMotor = null;
            if (!lMotorMap.ContainsKey(vMotorPort))
            {
                return null;
            }
            lMotorMap.TryGetValue(vMotorPort, out lMotor);
            return lMotor;
        }

        public int getRotationCount(int vMotorPort)
        {
            Motor lMotor = null;
            // Returns -1 for an unknown port; otherwise the motor reads the link using the port
            // setMotor gave it.
            if (!lMotorMap.ContainsKey(vMotorPort))
            {
                return -1;
            }
            lMotorMap.TryGetValue(vMotorPort, out lMotor);
            return lMotor.getRotationCount();
        }

        public unsafe void setName(string vName)
        {
            // Same ANSI copy-and-free pattern as connectBluetooth(string).
            IntPtr lNamePtr = Marshal.StringToHGlobalAnsi(vName);
            lCommunication->setName((sbyte*)lNamePtr);
            Marshal.FreeHGlobal(lNamePtr);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Destroy runs only when disposing is true.
            if (disposing)
            {
                Destroy();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
