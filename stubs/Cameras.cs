// Stand-in for the maker's camera SDK (namespaces Cameras.*), which cannot be had here, and for
// the sensor it drives: a Camera makes the frames of a SimulatedUnit's sensor in memory.
using Cameras.Enumerates;
using Cameras.Parms;
using Singlechips;
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Cameras.Enumerates
{
    public enum EnumTriggerMode { Off, Software }
    public enum EnumTriggerActivation { Rising }
    public enum EnumPixelFormat { Bpp8 = 8, Bpp12 = 12, Bpp16 = 16 }
    public enum EnumSensorType { Normal, Office }
    public enum EnumConnectionMethod { Pipeline, Loop }
    public enum EnumExposureMode { Off, Continuous }
    public enum EnumBinning { One = 1, Two = 2, Four = 4 }
    public enum EnumDirection { Left, Right }
}

namespace Cameras.Parms
{
    public interface IBaseParam { }

    public class Param<T> : IBaseParam
    {
        public T Value { get; set; }
    }

    public class RangeParam<T> : Param<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
    }

    public class PixelFormat : Param<EnumPixelFormat> { }
    public class AcquisitionFrameRate : RangeParam<float> { }
    public class ExposureTime : RangeParam<float> { }
    public class ExposureMode : Param<EnumExposureMode> { }
    public class Gain : RangeParam<float> { }
    public class SampleBinning : Param<EnumBinning> { }
    public class BandBinning : Param<EnumBinning> { }
    public class BandROI : Param<BandZone> { }
    public class Samples : Param<int> { }
    public class Bands : Param<int> { }
    public class Wavelength : Param<float[]> { }
    public class SampleDirection : Param<EnumDirection> { }
    public class BandDirection : Param<EnumDirection> { }
    public class TriggerMode : Param<EnumTriggerMode> { }

    public class BandZone
    {
        public int First { get; set; }
        public int Last { get; set; }
    }
}

namespace Cameras.Tools
{
    public static class MultiPlatformSerialPort
    {
        public static string[] GetPortNames() => SimulatedUnit.Plugged.Select(u => u.PortName).ToArray();
    }
}

namespace Cameras
{
    public delegate void GrabedDataEvent(GrabData grabData);
    public delegate void ConnectionLostEvent();
    public delegate void CameraOpenedEvent();
    public delegate void CameraClosedEvent();
    public delegate void GrabStartedEvent();
    public delegate void GrabStoppedEvent();
    public delegate void ParamChangedEvent(IBaseParam param);

    public enum EnumResultErrorCode { PARAM_ERROR, Fail, SwitchModuleErr, PORT_ERROR, SENSORINFO_ERROR, ShutterInfo_ERROR, ChangeTOPipeline, OpenCameraErr }

    public static class ResultErrorMessage
    {
        public static string Invoke(EnumResultErrorCode code) => $"Camera error {(int)code}: {code}";
    }

    public class CameraInfo
    {
        public string DeviceCode { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public string SensorSN { get; set; }
        public EnumSensorType SensorType { get; set; }
        public float PixelSize { get; set; }
        public EnumConnectionMethod ConnectionMethod { get; set; }
    }

    public class GrabData
    {
        public int Samples { get; set; }
        public int Bands { get; set; }
        public EnumPixelFormat PixelFormat { get; set; }
        public byte[] Values { get; set; }
    }

    /// <summary>
    /// What the board knows of its sensor, handed to the SDK to find that sensor.
    /// </summary>
    public class FigSpecInf
    {
        public string DeviceCode { get; set; }
        public string InternalSN { get; set; }
        public string InstrumentSN { get; set; }
        public string SensorSN { get; set; }
        public float[] Coefficients { get; set; }
        public string SoftwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public float[] Wavelengths { get; set; }
        public int Pixels { get; set; }
        public string DisplayModel { get; set; }
        public int Bands { get; set; }
        public int Binning { get; set; }
        public DateTime CreateTime { get; set; }
        public string Description { get; set; }
        public bool IsNeutral { get; set; }
        public bool IsPrototype { get; set; }
        public int BandNumber { get; set; }
        public int BandStart { get; set; }
        public float PixelSize { get; set; }
        public bool ReverseX { get; set; }
        public bool ReverseY { get; set; }
        public EnumSensorType SensorType { get; set; }
    }

    public static class CameraEnumerate
    {
        /// <summary>
        /// The sensors of the plugged units whose SN is the one in spec.
        /// </summary>
        public static List<Camera> GetCameras(FigSpecInf spec) => SimulatedUnit.Plugged
            .Where(u => u.HasSensor && CmdHelper.Bytes2String(u.WaveLength.SensorSN) == spec.SensorSN)
            .Select(u => new Camera(u, spec)).ToList();
    }

    public class Camera
    {
        public event GrabedDataEvent GrabedData;
        public event CameraOpenedEvent CameraOpened;
        public event CameraClosedEvent CameraClosed;
        public event GrabStartedEvent GrabStarted;
        public event GrabStoppedEvent GrabStopped;
        public event ParamChangedEvent ParamChanged;
        public event ConnectionLostEvent ConnectionLost;

        public bool IsOpen { get; private set; }
        public bool IsGrab { get; private set; }
        public CameraInfo Info { get; }

        private readonly SimulatedUnit _unit;
        private readonly FigSpecInf _spec;
        // Held while a frame is made and handed on, so no frame follows StopGrab.
        private readonly object _frameLock = new object();
        private int _grabRun;
        private EnumTriggerMode _triggerMode;
        private EnumPixelFormat _pixelFormat = EnumPixelFormat.Bpp12;
        private float _exposureTime = 1000, _frameRate, _gain;
        private EnumExposureMode _exposureMode;
        private EnumBinning _sampleBinning = EnumBinning.One, _bandBinning = EnumBinning.One;
        private BandZone _bandROI;
        private EnumDirection _sampleDirection, _bandDirection;

        internal Camera(SimulatedUnit unit, FigSpecInf spec)
        {
            _unit = unit;
            _spec = spec;
            _frameRate = MaxFrameRate;
            _bandROI = new BandZone { First = 0, Last = spec.Bands - 1 };
            Info = new CameraInfo { SensorSN = spec.SensorSN, SensorType = spec.SensorType, ConnectionMethod = unit.ConnectionMethod };
        }

        public void OpenCamera(params IBaseParam[] parms)
        {
            if (!SimulatedUnit.Plugged.Contains(_unit))
                throw new InvalidOperationException("The sensor does not answer");
            IsOpen = true;
            _unit.Camera = this;
            foreach (var parm in parms)
            {
                _ = parm switch
                {
                    PixelFormat p => SetPixelFormat(p.Value),
                    AcquisitionFrameRate p => SetAcquisitionFrameRate(p.Value),
                    ExposureTime p => SetExposureTime(p.Value),
                    ExposureMode p => SetExposureMode(p.Value),
                    Gain p => SetGain(p.Value),
                    SampleBinning p => SetSampleBinning(p.Value),
                    BandBinning p => SetBandBinning(p.Value),
                    BandROI p => SetBandROI(p.Value),
                    SampleDirection p => SetSampleDirection(p.Value),
                    BandDirection p => SetBandDirection(p.Value),
                    TriggerMode p => SetTriggerMode(p.Value),
                    _ => false,
                };
            }
            CameraOpened?.Invoke();
        }

        public void CloseCamera()
        {
            StopGrab();
            if (!IsOpen)
                return;
            IsOpen = false;
            _unit.Camera = null;
            CameraClosed?.Invoke();
        }

        internal void LoseConnection()
        {
            ConnectionLost?.Invoke();
            CloseCamera();
        }

        /// <summary>
        /// With trigger mode Off, frames run free at the frame rate; otherwise each board pulse makes one.
        /// </summary>
        public void StartGrab()
        {
            int run;
            lock (_frameLock)
            {
                if (!IsOpen || IsGrab)
                    return;
                IsGrab = true;
                run = ++_grabRun;
            }
            GrabStarted?.Invoke();
            if (_triggerMode == EnumTriggerMode.Off)
                new Thread(() => { while (Frame(run)) Thread.Sleep(TimeSpan.FromSeconds(1 / _frameRate)); }) { IsBackground = true }.Start();
        }

        public void StopGrab()
        {
            lock (_frameLock)
            {
                if (!IsGrab)
                    return;
                IsGrab = false;
            }
            GrabStopped?.Invoke();
        }

        internal void Trigger()
        {
            if (_triggerMode != EnumTriggerMode.Off)
                Frame(_grabRun);
        }

        private bool Frame(int run)
        {
            lock (_frameLock)
            {
                if (!IsGrab || run != _grabRun)
                    return false;
                GrabedData?.Invoke(MakeFrame());
                return true;
            }
        }

        /// <summary>
        /// Samples × Bands values, band-major, little-endian past 8 bits; a sample's value grows with
        /// its index, the exposure and the gain, up to the full scale of the pixel format.
        /// </summary>
        private GrabData MakeFrame()
        {
            int samples = _spec.Pixels, bands = _spec.Bands, size = _pixelFormat == EnumPixelFormat.Bpp8 ? 1 : 2;
            var values = new byte[samples * bands * size];
            var fullScale = Math.Pow(2, (int)_pixelFormat) - 1;
            for (int s = 0; s < samples; s++)
            {
                var value = (int)Math.Min(fullScale, _unit.Brightness * (s + 1) / samples * _exposureTime * Math.Pow(10, _gain / 20));
                for (int b = 0; b < bands; b++)
                    for (int k = 0; k < size; k++)
                        values[(s + b * samples) * size + k] = (byte)(value >> (8 * k));
            }
            return new GrabData { Samples = samples, Bands = bands, PixelFormat = _pixelFormat, Values = values };
        }

        private float MaxFrameRate => Math.Min(_unit.MaxFrameRate, 1e6f / _exposureTime);

        private bool Set(bool valid, Action store, Func<IBaseParam> read)
        {
            if (!IsOpen || !valid)
                return false;
            store();
            ParamChanged?.Invoke(read());
            return true;
        }

        public TriggerMode GetTriggerMode() => new() { Value = _triggerMode };
        public bool SetTriggerMode(EnumTriggerMode value) => Set(Enum.IsDefined(value), () => _triggerMode = value, GetTriggerMode);
        public bool SetTriggerActivation(EnumTriggerActivation value) => IsOpen && Enum.IsDefined(value);
        public PixelFormat GetPixelFormat() => new() { Value = _pixelFormat };
        public bool SetPixelFormat(EnumPixelFormat value) => Set(Enum.IsDefined(value), () => _pixelFormat = value, GetPixelFormat);
        public AcquisitionFrameRate GetAcquisitionFrameRate() => new() { Value = _frameRate, Min = 1, Max = MaxFrameRate };
        public bool SetAcquisitionFrameRate(float value) => Set(value >= 1 && value <= MaxFrameRate, () => _frameRate = value, GetAcquisitionFrameRate);
        public ExposureTime GetExposureTime() => new() { Value = _exposureTime, Min = 10, Max = 1000000 };
        public bool SetExposureTime(float value) => Set(value >= 10 && value <= 1000000, () => { _exposureTime = value; _frameRate = Math.Min(_frameRate, MaxFrameRate); }, GetExposureTime);
        public ExposureMode GetExposureMode() => new() { Value = _exposureMode };
        public bool SetExposureMode(EnumExposureMode value) => Set(Enum.IsDefined(value), () => _exposureMode = value, GetExposureMode);
        public Gain GetGain() => new() { Value = _gain, Min = 0, Max = 24 };
        public bool SetGain(float value) => Set(value >= 0 && value <= 24, () => _gain = value, GetGain);
        public SampleBinning GetSampleBinning() => new() { Value = _sampleBinning };
        public bool SetSampleBinning(EnumBinning value) => Set(Enum.IsDefined(value), () => _sampleBinning = value, GetSampleBinning);
        public BandBinning GetBandBinning() => new() { Value = _bandBinning };
        public bool SetBandBinning(EnumBinning value) => Set(Enum.IsDefined(value), () => _bandBinning = value, GetBandBinning);
        public BandROI GetBandROI() => new() { Value = _bandROI };
        public bool SetBandROI(BandZone value) => Set(value != null && value.First >= 0 && value.First <= value.Last && value.Last < _spec.Bands, () => _bandROI = value, GetBandROI);
        public SampleDirection GetSampleDirection() => new() { Value = _sampleDirection };
        public bool SetSampleDirection(EnumDirection value) => Set(Enum.IsDefined(value), () => _sampleDirection = value, GetSampleDirection);
        public BandDirection GetBandDirection() => new() { Value = _bandDirection };
        public bool SetBandDirection(EnumDirection value) => Set(Enum.IsDefined(value), () => _bandDirection = value, GetBandDirection);
        public Samples GetSamples() => new() { Value = _spec.Pixels };
        public Bands GetBands() => new() { Value = _spec.Bands };
        public Wavelength GetWavelength() => new() { Value = _spec.Wavelengths };
    }
}
