/*
 * Runs one capture against a simulated FS2X unit: it plugs the unit in, lists the units found,
 * opens the first one in CAM mode, applies the exposure that AutoExposure finds, and grabs 100
 * lines at the highest frame rate the camera reports. The GrabedData handler counts frames and
 * keeps the largest value seen. GrabStopped releases the wait, and then the totals are printed and
 * the camera is disposed.
 */
using Cameras;
using FS2XCameras;
using Singlechips;
using Singlechips.Structs;
using Stubs;
using System;
using System.Linq;
using System.Text;
using System.Threading;

// No unit is attached here, so one simulated unit is plugged into the stand-in in stubs/.
new SimulatedUnit
{
    PortName = "COM3",
    Info = new SinglechipInfo { DeviceCode = "FS2X", DisplayModel = "FS2X", SerialNumber = "FS2X-0001", EnableWavelength = true, EnableMotor = true },
    WaveLength = new StructWaveLength { SensorSN = Encoding.ASCII.GetBytes("SENSOR-0001\0"), SensorType = 0, PixelSize = 5.5f, Pixels = 640, Bands = 100 },
    CaliberInfo = new StructCaliberInfo { Motor_MaxSpeed = 1000, Pitch = 2 },
    Brightness = 2,
    MaxFrameRate = 200,
}.Plug();

var infos = FS2XEnumerate.GetCameras();
foreach (var info in infos)
    Console.WriteLine($"Unit on {info.PortName}: serial number {info.SerialNumber}, sensor {info.SensorSN}");

var camera = FS2XEnumerate.InitCamera(infos[0], EnumWorkingMode.CAM);
var frames = 0;
var brightest = 0;
var stopped = new ManualResetEventSlim();
camera.GrabedData += (GrabData data) =>
{
    frames++;
    // Reads the frame as two-byte unsigned values, so it assumes a pixel format wider than 8 bits.
    // The printed 4095 is the 12-bit maximum, 2^12 − 1.
    brightest = Math.Max(brightest, Enumerable.Range(0, data.Values.Length / 2).Max(i => BitConverter.ToUInt16(data.Values, 2 * i)));
};
camera.GrabStopped += () => stopped.Set();
camera.OpenCamera();

camera.AutoExposure(out var exposure);
Console.WriteLine($"Auto exposure: {exposure:F0} µs");
camera.SetExposureTime(exposure);

const int lines = 100;
camera.StartGrab(camera.GetAcquisitionFrameRate().Max, lines, 1);
stopped.Wait(TimeSpan.FromSeconds(30));
Console.WriteLine($"Grabbed {frames} frames for {lines} lines; brightest value {brightest} of 4095");

camera.Dispose();
