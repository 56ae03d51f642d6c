using Cameras.Enumerates;
using FS2XCameras;
using Singlechips;
using Singlechips.Structs;
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

// The stand-in keeps the plugged units in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FS2XCameras.Tests
{
    public class FS2XCamerasTests : IDisposable
    {
        private readonly List<SimulatedUnit> _units = new List<SimulatedUnit>();

        /// <summary>
        /// Plugs a unit that reports wavelength and motor support and has a sensor that answers.
        /// </summary>
        private SimulatedUnit Plug(string port = "COM3", Action<SimulatedUnit> setup = null)
        {
            var unit = new SimulatedUnit
            {
                PortName = port,
                Info = new SinglechipInfo { DeviceCode = "FS2X", DisplayModel = "FS2X-VN", SerialNumber = "SN-" + port, EnableWavelength = true, EnableMotor = true },
                WaveLength = new StructWaveLength { SensorSN = Encoding.ASCII.GetBytes("SENSOR-" + port + "\0\0"), SensorType = 0, PixelSize = 5, Pixels = 20, Bands = 4, Wavelengths = new float[] { 400, 500, 600, 700 } },
                CaliberInfo = new StructCaliberInfo { Motor_MaxSpeed = 1000, Pitch = 2 },
                LaserDistance = 350,
                Brightness = 2,
                MaxFrameRate = 500,
            };
            setup?.Invoke(unit);
            unit.Plug();
            _units.Add(unit);
            return unit;
        }

        public void Dispose()
        {
            foreach (var unit in _units)
                unit.Unplug();
        }

        [Fact]
        public void GetCameras_ListsUnitsWithWavelengthAndMotorSupport()
        {
            Plug("COM3");
            Plug("COM4", u => u.WaveLength.SensorType = 1);
            Plug("COM5", u => u.Info.EnableMotor = false);

            var infos = FS2XEnumerate.GetCameras();

            Assert.Equal(new[] { "COM3", "COM4" }, infos.Select(i => i.PortName));
            Assert.Equal("SN-COM3", infos[0].SerialNumber);
            Assert.Equal("SENSOR-COM3", infos[0].SensorSN);
            Assert.Equal(5, infos[0].PixelSize);
            Assert.Equal(EnumSensorType.Normal, infos[0].SensorType);
            Assert.Equal(EnumSensorType.Office, infos[1].SensorType);
        }
    }
}
