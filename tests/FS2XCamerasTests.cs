/*
 * Tests the FS2X camera layer against simulated units. Each test plugs one or more units with
 * Plug, drives them through FS2XEnumerate and FS2XCamera, and then checks both the camera's
 * answers and the state the simulated board recorded, such as motor mode, grab parameters, lens
 * position and restarts. xUnit calls Dispose after each test, and Dispose unplugs every unit that
 * test plugged, so the static Plugged list starts empty for the next test. Grab and
 * GrabFreeRunning wait on GrabStopped or on a frame count, because frames arrive on other threads.
 */
using Cameras;
using Cameras.Enumerates;
using Cameras.Parms;
using FS2XCameras;
using Singlechips;
using Singlechips.Structs;
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The stand-in keeps the plugged units in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FS2XCameras.Tests
{
    public class FS2XCamerasTests : IDisposable
    {
        /// <summary>
        /// Bounds every wait on grab events, so a grab that never stops fails the test after 10 s
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly List<SimulatedUnit> _units = new List<SimulatedUnit>();

        /// <summary>
        /// Plugs a unit that reports wavelength and motor support and has a sensor that answers.
        /// </summary>
        private SimulatedUnit Plug(string port = "COM3", Action<SimulatedUnit> setup = null)
        {
            // Defaults are 20 samples, 4 bands, brightness 2 and a 500 fps cap. The sensor SN ends
            // in zero bytes, which CmdHelper.Bytes2String cuts at the first zero, so it reads as
            // "SENSOR-" plus the port.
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
            // Runs before Plug, so the changes are in place before any enumeration can see the
            // unit.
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

        /// <summary>
        /// Single throws when no unit, or more than one, is listed on the port, so this also checks
        /// that the port is enumerable.
        /// </summary>
        private static FS2XCameraInfo InfoOf(SimulatedUnit unit) => FS2XEnumerate.GetCameras().Single(i => i.PortName == unit.PortName);

        private static FS2XCamera Open(SimulatedUnit unit, EnumWorkingMode mode = EnumWorkingMode.CAM)
        {
            var camera = FS2XEnumerate.InitCamera(InfoOf(unit), mode);
            camera.OpenCamera();
            return camera;
        }

        /// <summary>
        /// Assert.Throws passes only for exactly System.Exception, not for a derived type. The
        /// message must equal ResultErrorMessage.Invoke for the code.
        /// </summary>
        private static void AssertFails(EnumResultErrorCode code, Action act) =>
            Assert.Equal(ResultErrorMessage.Invoke(code), Assert.Throws<Exception>(act).Message);

        /// <summary>
        /// Starts a grab and gathers the frames handed on until GrabStopped.
        /// </summary>
        private static List<GrabData> Grab(FS2XCamera camera, Action start)
        {
            var frames = new List<GrabData>();
            var stopped = new ManualResetEventSlim();
            // Frames arrive on a grab or board thread, so the list is locked.
            camera.GrabedData += data => { lock (frames) frames.Add(data); };
            camera.GrabStopped += () => stopped.Set();
            start();
            // Fails the test if GrabStopped is not raised within Timeout.
            Assert.True(stopped.Wait(Timeout));
            return frames;
        }

        /// <summary>
        /// Starts a grab of 2 lines, waits for more frames than that, then stops it.
        /// </summary>
        private static void GrabFreeRunning(FS2XCamera camera)
        {
            var frames = 0;
            var enough = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            // Counted with Interlocked because frames arrive on another thread. Reaching 5 frames
            // with only 2 lines requested shows that the grab is not bounded by the line count.
            camera.GrabedData += data => { if (Interlocked.Increment(ref frames) == 5) enough.Set(); };
            camera.GrabStopped += () => stopped.Set();
            camera.StartGrab(200, 2, 1);
            Assert.True(enough.Wait(Timeout));
            camera.StopGrab();
            // Checked without waiting, so GrabStopped must already have been raised when StopGrab
            // returns.
            Assert.True(stopped.IsSet);
            Assert.False(camera.IsGrab);
        }

        /// <summary>
        /// Bpp8 frames hold one byte per value and other formats hold two. BitConverter reads those
        /// in the host's byte order, which matches the simulated sensor's low-byte-first frames on
        /// little-endian machines.
        /// </summary>
        private static int[] Values(GrabData data) => data.PixelFormat == EnumPixelFormat.Bpp8
            ? data.Values.Select(v => (int)v).ToArray()
            : Enumerable.Range(0, data.Values.Length / 2).Select(i => (int)BitConverter.ToUInt16(data.Values, 2 * i)).ToArray();

        [Fact]
        public void GetCameras_ListsUnitsWithWavelengthAndMotorSupport()
        {
            Plug("COM3");
            // COM4's SensorType 1 is expected to show as EnumSensorType.Office. COM5, which lacks
            // motor support, is expected to be left out of the list.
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
    
        [Fact]
        public void InitCamera_CarriesTheSensorDataAndTheShutterState()
        {
            Plug(setup: u => { u.WaveLength.SensorType = 1; u.Info.BlackCalibrationShutter = true; });

            // Only the port is given, so the sensor data and the shutter state checked below must
            // be read from the board.
            var camera = FS2XEnumerate.InitCamera(new FS2XCameraInfo { PortName = "COM3" }, EnumWorkingMode.CAM);

            Assert.Equal("SENSOR-COM3", camera.Info.SensorSN);
            Assert.Equal(EnumSensorType.Office, camera.Info.SensorType);
            Assert.Equal(5, camera.Info.PixelSize);
            Assert.True(camera.Info.BlackCalibrationShutter);
            Assert.Equal(20, camera.GetSamples().Value);
            Assert.Equal(4, camera.GetBands().Value);
        }

        [Fact]
        public void InitCamera_FailsWithTheMessageOfItsCause()
        {
            Plug("COM4", u => u.Info.EnableWavelength = false);
            var mute = Plug("COM5", u => u.HasSensor = false);
            Plug("COM6", u => u.ConnectionMethod = EnumConnectionMethod.Loop);

            // COM9 has no unit. COM4 cannot read its wavelength data, because ReadWaveLength fails
            // while EnableWavelength is off. CameraEnumerate does not find COM5's sensor because
            // HasSensor is false. COM6 connects by Loop.
            AssertFails(EnumResultErrorCode.PORT_ERROR, () => FS2XEnumerate.InitCamera(new FS2XCameraInfo { PortName = "COM9" }));
            AssertFails(EnumResultErrorCode.SENSORINFO_ERROR, () => FS2XEnumerate.InitCamera(new FS2XCameraInfo { PortName = "COM4" }));
            AssertFails(EnumResultErrorCode.OpenCameraErr, () => FS2XEnumerate.InitCamera(new FS2XCameraInfo { PortName = "COM5" }));
            // Each SendRestart adds one, so three restarts are expected before InitCamera gives up
            // on the sensor that does not answer.
            Assert.Equal(3, mute.Restarts);
            AssertFails(EnumResultErrorCode.ChangeTOPipeline, () => FS2XEnumerate.InitCamera(new FS2XCameraInfo { PortName = "COM6" }));
            // A failed InitCamera must still leave the unit listed by GetCameras.
            Assert.Contains(FS2XEnumerate.GetCameras(), i => i.PortName == "COM6");
        }

        [Fact]
        public void OpenCamera_AppliesItsParamsAndTheWorkingMode()
        {
            // The board starts in Scan, so the switch to CAM on open is visible.
            var unit = Plug(setup: u => u.MotorMode = EnumMotorMode.Scan);
            var camera = FS2XEnumerate.InitCamera(InfoOf(unit), EnumWorkingMode.CAM);
            var opened = 0;
            camera.CameraOpened += () => opened++;

            camera.OpenCamera(new ExposureTime { Value = 2000 });

            Assert.True(camera.IsOpen);
            Assert.Equal(1, opened);
            Assert.Equal(2000, camera.GetExposureTime().Value);
            Assert.Equal(EnumMotorMode.CAM, unit.MotorMode);
        }

        [Fact]
        public void CloseCameraUnplugAndDispose_CloseTheUnit()
        {
            var closed = Open(Plug("COM3"));
            var closes = 0;
            closed.CameraClosed += () => closes++;
            // CloseCamera must raise CameraClosed exactly once.
            closed.CloseCamera();
            Assert.Equal(1, closes);

            var unplugged = Plug("COM4");
            var lost = Open(unplugged);
            var events = new List<string>();
            lost.ConnectionLost += () => events.Add("lost");
            lost.CameraClosed += () => events.Add("closed");
            // Unplug closes the board and calls the sensor's LoseConnection, which raises
            // ConnectionLost and then closes the camera. The checks use Contains, so the order of
            // the two events is not tested.
            unplugged.Unplug();
            Assert.Contains("lost", events);
            Assert.Contains("closed", events);
            Assert.False(lost.IsOpen);

            var disposed = Open(Plug("COM5"));
            disposed.Dispose();
            // A disposed camera must refuse settings, and COM5 must still be listed afterwards.
            Assert.False(disposed.SetGain(1));
            Assert.Contains(FS2XEnumerate.GetCameras(), i => i.PortName == "COM5");
        }

        [Fact]
        public void StartGrab_InCamMode_GivesTheLinesThenStops()
        {
            var camera = Open(Plug());

            // In CAM mode each of the 5 lines is expected as one frame, and the grab must stop by
            // itself.
            Assert.Equal(5, Grab(camera, () => camera.StartGrab(200, 5, 1)).Count);
            Assert.False(camera.IsGrab);
        }

        [Fact]
        public void StartGrab_InCamMode_AddsALineForOfficeAndCapsTheFrameRate()
        {
            var unit = Plug(setup: u => u.WaveLength.SensorType = 1);
            var camera = Open(unit);

            Assert.Equal(6, Grab(camera, () => camera.StartGrab(5000, 5, 1, limitMaxFrameRate: true)).Count);
            // MaxSpeed 1000 and Pitch 2 move 10 per ms; pixel size 5 caps the rate at 2000.
            Assert.Equal(2000, unit.GrabParams.AcquisitionFrameRate);
            // SpatialPixel is the number of trigger pulses SendMeasure sends, one frame each,
            // which is where the six frames come from.
            Assert.Equal(6, unit.GrabParams.SpatialPixel);
        }

        [Fact]
        public void StartGrab_RejectsZeroParamsAndALostBoard()
        {
            var unit = Plug();
            var camera = Open(unit);

            // A zero in any of the three arguments must be rejected with PARAM_ERROR.
            AssertFails(EnumResultErrorCode.PARAM_ERROR, () => camera.StartGrab(0, 5, 1));
            AssertFails(EnumResultErrorCode.PARAM_ERROR, () => camera.StartGrab(200, 0, 1));
            AssertFails(EnumResultErrorCode.PARAM_ERROR, () => camera.StartGrab(200, 5, 0));
            // Closing the board clears its unit, so every board command then returns false, and
            // the grab is expected to fail with Fail.
            unit.Unplug();
            AssertFails(EnumResultErrorCode.Fail, () => camera.StartGrab(200, 5, 1));
        }

        [Fact]
        public void StartGrab_InScanMode_RunsUntilStopGrab()
        {
            // SCAN mode must run past the 2 requested lines until StopGrab.
            GrabFreeRunning(Open(Plug(), EnumWorkingMode.SCAN));
        }

        [Theory]
        [InlineData(EnumPixelFormat.Bpp12)]
        [InlineData(EnumPixelFormat.Bpp8)]
        public void AutoExposure_FindsAnExposureOnTargetAndRestoresTheCamera(EnumPixelFormat pixelFormat)
        {
            var camera = Open(Plug());
            camera.SetPixelFormat(pixelFormat);
            // Starts from 30 µs, which must be back in place after AutoExposure.
            camera.SetExposureTime(30);
            var forwarded = 0;
            camera.GrabedData += data => forwarded++;

            Assert.True(camera.AutoExposure(out var exposure));

            // Frames taken while metering must not reach GrabedData subscribers.
            Assert.Equal(0, forwarded);
            Assert.Equal(30, camera.GetExposureTime().Value);
            camera.SetExposureTime(exposure);
            // A camera left on free run would add frames of its own to the board's 3.
            var frames = Grab(camera, () => camera.StartGrab(200, 3, 1));
            Assert.Equal(3, frames.Count);
            var values = Values(frames[0]);
            var fullScale = Math.Pow(2, (int)pixelFormat);
            // The top fifth is 16 of the 80 values: samples 17 to 20 of each band, with a mean of
            // 2 × 0.925 × exposure. With 12 bits (fullScale 4096, one more than the largest value)
            // that needs an exposure of about 1550 to 1990 µs. With 8 bits it needs about 97 to
            // 125 µs.
            Assert.InRange(values.OrderByDescending(v => v).Take(values.Length / 5).Average(), 0.7 * fullScale, 0.9 * fullScale);
        }

        [Fact]
        public void AutoExposure_FailsWhenTheLensCannotBeCentred()
        {
            var unit = Plug();
            var camera = Open(unit);
            // Unplugging closes the board, so centring the lens fails. AutoExposure must then
            // return false and hand back the initial exposure.
            unit.Unplug();

            Assert.False(camera.AutoExposure(out var exposure, initExposureTime: 700));
            Assert.Equal(700, exposure);
        }

        [Fact]
        public void AutoExposure_RestoresTheCameraWhenItThrows()
        {
            // Four samples and one line gather a single value, whose top half is empty.
            var camera = Open(Plug(setup: u => u.WaveLength.Pixels = 4));
            camera.SetExposureTime(30);

            // ThrowsAny accepts any exception type, unlike the Assert.Throws in AssertFails.
            Assert.ThrowsAny<Exception>(() => camera.AutoExposure(out _, grabLines: 1));

            // The camera must be left as before: not grabbing, exposure back at 30 µs, and
            // triggered grabs still giving one frame per line.
            Assert.False(camera.IsGrab);
            Assert.Equal(30, camera.GetExposureTime().Value);
            Assert.Equal(3, Grab(camera, () => camera.StartGrab(200, 3, 1)).Count);
        }

        [Fact]
        public void WorkingMode_IsSetOnAndReadFromTheBoard()
        {
            var unit = Plug(setup: u => u.MotorMode = EnumMotorMode.Scan);
            var camera = FS2XEnumerate.InitCamera(InfoOf(unit));
            camera.OpenCamera();
            // No mode was passed, so opening must leave the board in Scan, unlike the CAM open in
            // OpenCamera_AppliesItsParamsAndTheWorkingMode.
            Assert.Equal(EnumMotorMode.Scan, unit.MotorMode);

            Assert.True(camera.SetWorkingMode(EnumWorkingMode.CAM));
            Assert.Equal(EnumMotorMode.CAM, unit.MotorMode);
            Assert.True(camera.SetWorkingMode(EnumWorkingMode.SCAN));
            Assert.Equal(EnumMotorMode.Scan, unit.MotorMode);
            // SCAN turned the trigger off, so frames run free.
            GrabFreeRunning(camera);

            // The mode is changed on the unit directly, so GetWorkingMode has to read it from the
            // board.
            unit.MotorMode = EnumMotorMode.Preview;
            Assert.Equal(EnumWorkingMode.PREVIEW, camera.GetWorkingMode());
        }

        [Fact]
        public void CameraSettings_AreReadBackAndShowInTheFrames()
        {
            var camera = Open(Plug());
            var changes = 0;
            camera.ParamChanged += param => changes++;

            Assert.True(camera.SetPixelFormat(EnumPixelFormat.Bpp8));
            Assert.True(camera.SetGain(6));
            Assert.True(camera.SetExposureTime(50));

            // Each accepted setting must raise ParamChanged once.
            Assert.Equal(3, changes);
            Assert.Equal(EnumPixelFormat.Bpp8, camera.GetPixelFormat().Value);
            Assert.Equal(6, camera.GetGain().Value);
            Assert.Equal(50, camera.GetExposureTime().Value);
            // The brightest sample, s = 19, has (s + 1) / samples = 1, so its value is 2 × 50 ×
            // 10^(6/20) ≈ 199.5. That truncates to 199, below the 8-bit full scale of 255.
            var frame = Grab(camera, () => camera.StartGrab(200, 1, 1)).Single();
            Assert.Equal(EnumPixelFormat.Bpp8, frame.PixelFormat);
            // Bpp8 uses one byte per value, so 20 samples × 4 bands give 80 bytes.
            Assert.Equal(20 * 4, frame.Values.Length);
            // Brightness 2 × 50 µs × 6 dB.
            Assert.Equal(199, Values(frame).Max());
        }

        [Fact]
        public void LensAndLaser_ReachTheBoard()
        {
            var unit = Plug();
            var camera = Open(unit);

            // The simulated board clamps focus to 0..1000 and aperture to 0..80. The steps below
            // stay inside those ranges: 1000 − 300 = 700 and + 100 = 800; 80 − 30 = 50 and + 10 =
            // 60.
            Assert.True(camera.SetLensFocusMax());
            Assert.Equal(1000, unit.Focus);
            Assert.True(camera.SetLensFocusReduction(300));
            Assert.Equal(700, unit.Focus);
            Assert.True(camera.SetLensFocusIncrease(100));
            Assert.Equal(800, unit.Focus);
            Assert.True(camera.SetLensFocusMin());
            Assert.Equal(0, unit.Focus);
            Assert.True(camera.SetLensApertureMax());
            Assert.Equal(80, unit.Aperture);
            Assert.True(camera.SetLensApertureReduction(30));
            Assert.Equal(50, unit.Aperture);
            Assert.True(camera.SetLensApertureIncrease(10));
            Assert.Equal(60, unit.Aperture);
            Assert.True(camera.SetCameraPreviewPosition());
            Assert.Equal(EnumLensPosition.Preview, unit.LensPosition);
            Assert.True(camera.SetLensCenterPosition());
            Assert.Equal(EnumLensPosition.Center, unit.LensPosition);
            Assert.True(camera.GetLensSupport());
            // Laser autofocus sets the focus to the laser distance, 350, clamped to 0..1000.
            Assert.True(camera.SetLaserAutofocus());
            Assert.Equal(350, unit.Focus);
            Assert.Equal(350, camera.GetLaserDistance());
        }

        [Fact]
        public void BoardControl_ReachesTheBoard()
        {
            var unit = Plug();
            var camera = Open(unit);
            // Moves the lens off centre first, so SetReset's return to Center is visible.
            camera.SetCameraPreviewPosition();

            Assert.True(camera.SetReset());
            Assert.Equal(EnumLensPosition.Center, unit.LensPosition);
            Assert.True(camera.SetRestart());
            Assert.Equal(1, unit.Restarts);
            Assert.True(camera.SetConnectionMode(EnumConnectionType.Loop));
            Assert.Equal(EnumConnectionType.Loop, unit.ConnectionType);
            Assert.True(camera.SetBlackCalibrationShutter(true));
            Assert.True(unit.Info.BlackCalibrationShutter);
        }

        [Fact]
        public void Button_RaisesClick()
        {
            var unit = Plug();
            var camera = Open(unit);
            var clicks = 0;
            camera.Click += () => clicks++;

            // Goes through the board's Click event, which the camera must pass on as its own
            // Click.
            unit.PressButton();

            Assert.Equal(1, clicks);
        }
    }
}
