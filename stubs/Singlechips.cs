// Stand-in for the maker's board library (namespaces Singlechips.*), which cannot be had here, and
// for the controller board it drives: a Singlechip acts on a SimulatedUnit's board in memory instead
// of talking to it over a serial port.
using Singlechips.Entities;
using Singlechips.Enums;
using Singlechips.Structs;
using Stubs;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Singlechips.Structs
{
    /// <summary>
    /// The sensor and wavelength calibration stored on the board.
    /// </summary>
    public class StructWaveLength
    {
        public byte[] SensorSN { get; set; }
        public byte SensorType { get; set; }
        public float PixelSize { get; set; }
        public float A { get; set; }
        public float B { get; set; }
        public float C { get; set; }
        public float D { get; set; }
        public float E { get; set; }
        public float[] Wavelengths { get; set; }
        public int Pixels { get; set; }
        public int Bands { get; set; }
        public int Binning { get; set; }
        public ushort BandNumber { get; set; }
        public ushort BandStart { get; set; }
        public byte ReverseX { get; set; }
        public byte ReverseY { get; set; }
    }

    /// <summary>
    /// The motor calibration stored on the board.
    /// </summary>
    public class StructCaliberInfo
    {
        public int Motor_MaxSpeed { get; set; }
        public float Pitch { get; set; }
    }
}

namespace Singlechips.Entities
{
    public struct StructGrabParams
    {
        public float AcquisitionFrameRate { get; set; }
        public int SpatialPixel { get; set; }
        public byte SpatialBinning { get; set; }
    }
}

namespace Singlechips.Enums
{
    public enum EnumGrabCompleteStatus { Normal, Stopped }
}

namespace Singlechips
{
    public enum EnumMotorMode { CAM, Scan, Preview }
    public enum EnumConnectionType { Pipeline, Loop }

    public delegate void ClickEvent();

    public class SinglechipInfo
    {
        public string DeviceCode { get; set; }
        public string DisplayModel { get; set; }
        public string SerialNumber { get; set; }
        public string InternalNumber { get; set; }
        public string SoftwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public bool IsNeutral { get; set; }
        public bool IsPrototype { get; set; }
        public bool EnableWavelength { get; set; }
        public bool EnableMotor { get; set; }
        public bool BlackCalibrationShutter { get; set; }
    }

    public class ReadResult<T>
    {
        public bool Success { get; set; }
        public T Value { get; set; }
    }

    public static class CmdHelper
    {
        public static string Bytes2String(byte[] bytes)
        {
            var end = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }
    }

    public class Singlechip
    {
        public event ClickEvent Click;
        public event Action<string, bool> ConnectChange;
        public event Action<EnumGrabCompleteStatus> MeasureComplete;

        public bool IsConnected => _unit != null;
        public SinglechipInfo Info { get; private set; }

        private const int FocusMax = 1000, ApertureMax = 80;
        private SimulatedUnit _unit;
        private CancellationTokenSource _measure;

        public bool Open(string portName, bool rtsEnable, int baudRate, int timeout)
        {
            lock (SimulatedUnit.Plugged)
            {
                var unit = SimulatedUnit.Plugged.FirstOrDefault(u => u.PortName == portName);
                if (unit == null || unit.Board != null)
                    return false;
                unit.Board = this;
                _unit = unit;
                Info = unit.Info;
            }
            ConnectChange?.Invoke(portName, true);
            return true;
        }

        public void Close()
        {
            var unit = _unit;
            if (unit == null)
                return;
            _measure?.Cancel();
            unit.Board = null;
            _unit = null;
            ConnectChange?.Invoke(unit.PortName, false);
        }

        internal void PressButton() => Click?.Invoke();

        private ReadResult<T> Read<T>(Func<SimulatedUnit, bool> enabled, Func<SimulatedUnit, T> value)
        {
            var unit = _unit;
            return unit != null && enabled(unit) ? new ReadResult<T> { Success = true, Value = value(unit) } : new ReadResult<T>();
        }

        private bool Send(Action<SimulatedUnit> act)
        {
            var unit = _unit;
            if (unit == null)
                return false;
            act(unit);
            return true;
        }

        public ReadResult<StructWaveLength> ReadWaveLength() => Read(u => u.Info.EnableWavelength, u => u.WaveLength);
        public ReadResult<StructCaliberInfo> ReadCaliberInfo() => Read(u => u.Info.EnableMotor, u => u.CaliberInfo);
        public ReadResult<EnumMotorMode> ReadMotorMode() => Read(u => true, u => u.MotorMode);
        public ReadResult<float> ReadLaserDistance() => Read(u => true, u => u.LaserDistance);
        public bool ReadLensParameters() => Send(u => { });
        public bool SendMotorMode(EnumMotorMode mode) => Send(u => u.MotorMode = mode);
        public bool SendGrabParams(StructGrabParams grabParams) => Send(u => u.GrabParams = grabParams);
        public bool SendStop() => Send(u => _measure?.Cancel());
        public bool SendReset() => Send(u => { _measure?.Cancel(); u.LensPosition = EnumLensPosition.Center; });
        public bool SendRestart() => Send(u => u.Restarts++);
        public bool SendConnectionType(EnumConnectionType connectionType) => Send(u => u.ConnectionType = connectionType);
        public bool SendLensCenterPosition() => Send(u => u.LensPosition = EnumLensPosition.Center);
        public bool SendPreviewPosition() => Send(u => u.LensPosition = EnumLensPosition.Preview);
        public bool SendBlackCalibrationShutter(bool open) => Send(u => u.Info.BlackCalibrationShutter = open);
        public bool SendLensFocusIncrease(short value) => Send(u => u.Focus = Math.Clamp(u.Focus + value, 0, FocusMax));
        public bool SendLensFocusReduction(short value) => Send(u => u.Focus = Math.Clamp(u.Focus - value, 0, FocusMax));
        public bool SendLensFocusMax() => Send(u => u.Focus = FocusMax);
        public bool SendLensFocusMin() => Send(u => u.Focus = 0);
        public bool SendLensApertureIncrease(byte value) => Send(u => u.Aperture = Math.Clamp(u.Aperture + value, 0, ApertureMax));
        public bool SendLensApertureReduction(byte value) => Send(u => u.Aperture = Math.Clamp(u.Aperture - value, 0, ApertureMax));
        public bool SendLensApertureMax() => Send(u => u.Aperture = ApertureMax);
        public bool SendLaserAutofocus() => Send(u => u.Focus = Math.Clamp((int)u.LaserDistance, 0, FocusMax));

        /// <summary>
        /// Sends SpatialPixel trigger pulses to the unit's camera at the frame rate, on a thread of its
        /// own, then reports Normal, or Stopped when a stop, reset or close ended it first.
        /// </summary>
        public bool SendMeasure() => Send(u =>
        {
            var grabParams = u.GrabParams;
            var measure = _measure = new CancellationTokenSource();
            new Thread(() =>
            {
                for (var i = 0; i < grabParams.SpatialPixel && !measure.IsCancellationRequested; i++)
                {
                    u.Camera?.Trigger();
                    measure.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1 / grabParams.AcquisitionFrameRate));
                }
                MeasureComplete?.Invoke(measure.IsCancellationRequested ? EnumGrabCompleteStatus.Stopped : EnumGrabCompleteStatus.Normal);
            }) { IsBackground = true }.Start();
        });
    }
}
