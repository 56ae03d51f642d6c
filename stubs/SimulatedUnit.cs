// Stand-in for one FS2X unit, its controller board and its sensor, which cannot be had here. A
// test or an example sets it up, plugs it in and then acts as the hardware through it.
using Cameras;
using Cameras.Enumerates;
using Singlechips;
using Singlechips.Entities;
using Singlechips.Structs;
using System.Collections.Generic;

namespace Stubs
{
    public enum EnumLensPosition { Unknown, Center, Preview }

    public class SimulatedUnit
    {
        public static readonly List<SimulatedUnit> Plugged = new List<SimulatedUnit>();

        // Set by whoever plugs the unit in.
        public string PortName { get; set; }
        public SinglechipInfo Info { get; set; } = new SinglechipInfo();
        public StructWaveLength WaveLength { get; set; }
        public StructCaliberInfo CaliberInfo { get; set; }
        public float LaserDistance { get; set; }
        public bool HasSensor { get; set; } = true;
        public EnumConnectionMethod ConnectionMethod { get; set; }
        /// <summary>
        /// Counts per microsecond of exposure at the brightest sample, at 0 dB.
        /// </summary>
        public double Brightness { get; set; }
        public float MaxFrameRate { get; set; }

        // Kept by the board.
        public EnumMotorMode MotorMode { get; set; }
        public StructGrabParams GrabParams { get; internal set; }
        public int Focus { get; internal set; }
        public int Aperture { get; internal set; }
        public EnumLensPosition LensPosition { get; internal set; }
        public EnumConnectionType ConnectionType { get; internal set; }
        public int Restarts { get; internal set; }

        internal Singlechip Board { get; set; }
        internal Camera Camera { get; set; }

        public void Plug()
        {
            lock (Plugged)
                Plugged.Add(this);
        }

        public void Unplug()
        {
            lock (Plugged)
                Plugged.Remove(this);
            Board?.Close();
            Camera?.LoseConnection();
        }

        public void PressButton() => Board?.PressButton();
    }
}
