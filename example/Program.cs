/*
 * Connects to the brick named by the first argument over the serial port that NXT_PORT names. It
 * then attaches light, touch and ultrasonic sensors and a motor, prints their readings, switches
 * the lamp off and reads again, and renames the brick when a second argument is given. It exits
 * with 1 when no brick answers.
 */
using System;
using NXT.VB;

// Usage: NXT_PORT=LINK dotnet run --project example -- NAME [NEWNAME]
Block lBlock = new Block();
if (!lBlock.connectBluetooth(args[0]))
{
    Console.WriteLine("No brick named " + args[0] + " answers.");
    return 1;
}
Sensor lLight = new Sensor();
// The type is set before setSensor, since a Sensor without a type is refused.
lLight.setSensorType(800);
lBlock.setSensor(lLight, 0);
Sensor lTouch = new Sensor();
lTouch.setSensorType(802);
lBlock.setSensor(lTouch, 1);
Sensor lUltrasonic = new Sensor();
lUltrasonic.setSensorType(805);
lBlock.setSensor(lUltrasonic, 3);
lBlock.setMotor(new Motor(), 0);
Console.WriteLine("Light: " + lBlock.readSensor(0));
Console.WriteLine("Touch: " + lBlock.readSensor(1));
Console.WriteLine("Distance: " + lBlock.readSensor(3));
Console.WriteLine("Rotations: " + lBlock.getRotationCount(0));
lLight.disableLight();
Console.WriteLine("Light, lamp off: " + lBlock.readSensor(0));
if (args.Length > 1)
{
    lBlock.setName(args[1]);
    Console.WriteLine("Renamed to " + args[1]);
}
lBlock.disconnect();
return 0;
