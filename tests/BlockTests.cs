using System;
using System.Collections.Generic;
using System.IO;
using NXT.VB;
using Xunit;

namespace NXT.VB.Tests
{
    /// <summary>
    /// Through Block, as a caller uses it, against the stand-in brick. The tests of this one class
    /// run in turn, as each points NXT_PORT at its own brick.
    /// </summary>
    public class BlockTests
    {
        private static Brick start(string vName)
        {
            string lLink = Path.Combine(Path.GetTempPath(), "nxt-" + Guid.NewGuid().ToString("N"));
            // Raw inputs for ports 0–3 and rotation counts for motor ports 0–2; the tests expect
            // these back, such as 42 as port 3's distance and -90 as motor 1's count.
            Brick lBrick = new Brick(lLink, vName, new[] { 400, 300, 700, 42 }, new[] { 360, -90, 0 });
            // SerialCommunication.connect reads this process-wide setting at every connect, so
            // each later connect in the test reaches this brick.
            Environment.SetEnvironmentVariable("NXT_PORT", lLink);
            return lBrick;
        }

        private static Block connected()
        {
            // The Brick is dropped here; a test that inspects the brick calls start itself.
            start("NXT");
            Block lBlock = new Block();
            Assert.True(lBlock.connectBluetooth("NXT"));
            return lBlock;
        }

        private static Sensor attach(Block vBlock, int vSensorType, int vPort)
        {
            Sensor lSensor = new Sensor();
            lSensor.setSensorType(vSensorType);
            // setSensorType's result goes unchecked, but a type it rejects leaves the sensor
            // untyped, and setSensor then refuses it.
            Assert.Equal(1, vBlock.setSensor(lSensor, vPort));
            return lSensor;
        }

        [Fact]
        public void connectsAndDisconnects()
        {
            start("NXT");
            Block lBlock = new Block();
            // connect only opens the port; connectBluetooth() with no name also asks for device
            // info but accepts any name.
            Assert.True(lBlock.connect());
            Assert.Equal(1, lBlock.disconnect());
            Assert.True(lBlock.connectBluetooth());
            lBlock.disconnect();
        }

        [Fact]
        public void connectBluetoothChecksTheBricksName()
        {
            start("NXT");
            Block lBlock = new Block();
            Assert.True(lBlock.connectBluetooth("NXT"));
            // connect first closes the open link, and the name mismatch then closes the new one,
            // so this gives false.
            Assert.False(lBlock.connectBluetooth("Other"));
        }

        [Fact]
        public void connectFailsWhereNoBrickIs()
        {
            Environment.SetEnvironmentVariable("NXT_PORT", Path.Combine(Path.GetTempPath(), "nxt-none"));
            Assert.False(new Block().connect());
        }

        [Fact]
        public void setNameRenamesTheBrick()
        {
            Block lBlock = connected();
            lBlock.setName("Robo");
            Assert.True(lBlock.connectBluetooth("Robo"));
        }

        [Fact]
        public void sensorsReadTheirPorts()
        {
            Block lBlock = connected();
            attach(lBlock, 800, 0);
            Sensor lTouch = attach(lBlock, 802, 1);
            attach(lBlock, 805, 3);
            // Port 0's raw 400 scaled to a percent: 400 * 100 / 1023 = 39 with integer division.
            Assert.Equal(400 * 100 / 1023, lBlock.readSensor(0));
            Assert.Equal(1, lBlock.readSensor(1));
            Assert.Equal(42, lBlock.readSensor(3));
            Assert.Same(lTouch, lBlock.getSensor(1));
        }

        [Fact]
        public void setSensorRefusesAnUnsetTypeATakenPortAndAPortTheBrickLacks()
        {
            Block lBlock = connected();
            Assert.Equal(-1, lBlock.setSensor(new Sensor(), 0));
            attach(lBlock, 802, 0);
            Sensor lSecond = new Sensor();
            lSecond.setSensorType(802);
            Assert.Equal(-1, lBlock.setSensor(lSecond, 0));
            // The brick has input ports 0–3 only.
            Assert.Equal(-1, lBlock.setSensor(lSecond, 7));
            // 811 lies outside 800–810, so there is no mapping and the stored type stays 802.
            Assert.Equal(-1, lSecond.setSensorType(811));
        }

        [Fact]
        public void readSensorOfAnEmptyOrRemovedPortIsMinusOne()
        {
            Block lBlock = connected();
            Assert.Equal(-1, lBlock.readSensor(2));
            attach(lBlock, 800, 2);
            Assert.Equal(1, lBlock.remSensor(2));
            Assert.Equal(-1, lBlock.readSensor(2));
            Assert.Null(lBlock.getSensor(2));
        }

        [Fact]
        public void lightAndColorReachTheBrick()
        {
            // The Brick handle is kept so that getSensorType can show the type the last
            // SETINPUTMODE set for port 0.
            Brick lBrick = start("NXT");
            Block lBlock = new Block();
            lBlock.connect();
            Sensor lSensor = attach(lBlock, 800, 0);
            lSensor.disableLight();
            Assert.Equal(6, lBrick.getSensorType(0));
            lSensor.enableLight();
            Assert.Equal(5, lBrick.getSensorType(0));
            lSensor.changeColor(807);
            Assert.Equal(14, lBrick.getSensorType(0));
        }

        [Fact]
        public void getSensorMappingGivesOneEntryForAType()
        {
            Sensor lSensor = new Sensor();
            // 802 maps to the single brick type 1 with mode 32.
            Assert.Equal(new Dictionary<int, int> { { 1, 32 } }, lSensor.getSensorMapping(802));
            Assert.Null(lSensor.getSensorMapping(799));
        }

        [Fact]
        public void motorsGiveTheirRotationCounts()
        {
            Block lBlock = connected();
            Assert.Equal(1, lBlock.setMotor(new Motor(), 0));
            lBlock.setMotor(new Motor(), 1);
            Assert.Equal(360, lBlock.getRotationCount(0));
            Assert.Equal(-90, lBlock.getRotationCount(1));
        }

        [Fact]
        public void aMissingOrRemovedMotorIsMinusOneAndATakenPortIsRefused()
        {
            Block lBlock = connected();
            Assert.Equal(-1, lBlock.getRotationCount(2));
            Motor lMotor = new Motor();
            lBlock.setMotor(lMotor, 2);
            Assert.Equal(-1, lBlock.setMotor(new Motor(), 2));
            Assert.Same(lMotor, lBlock.getMotor(2));
            Assert.Equal(1, lBlock.remMotor(2));
            Assert.Equal(-1, lBlock.getRotationCount(2));
        }

        [Fact]
        public void disposingTheSensorsAndMotorsOfOneBlockLeavesItsLinkAndDisposingItClosesIt()
        {
            Block lBlock = connected();
            Sensor lLight = attach(lBlock, 800, 0);
            Sensor lTouch = attach(lBlock, 802, 1);
            Motor lMotor = new Motor();
            lBlock.setMotor(lMotor, 0);
            lLight.Dispose();
            lTouch.Dispose();
            lMotor.Dispose();
            lBlock.Dispose();
            Assert.True(lBlock.connect());
            lBlock.Dispose();
            Assert.Equal(-1, lBlock.getRotationCount(0));
        }
    }
}
