using System;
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
            Brick lBrick = new Brick(lLink, vName, new[] { 400, 300, 700, 42 }, new[] { 360, -90, 0 });
            Environment.SetEnvironmentVariable("NXT_PORT", lLink);
            return lBrick;
        }

        private static Block connected()
        {
            start("NXT");
            Block lBlock = new Block();
            Assert.True(lBlock.connectBluetooth("NXT"));
            return lBlock;
        }

        [Fact]
        public void connectsAndDisconnects()
        {
            start("NXT");
            Block lBlock = new Block();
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
    }
}
