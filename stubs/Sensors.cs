// Stand-in for the phone's G-sensor and navigation wheel (namespace Sensors), devices this machine
// lacks. The mouse stands in for the phone: the pointer's place on the screen is its tilt, and the
// mouse wheel over the window is its navigation wheel.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sensors
{
    public delegate void NavSensorMoveHandler(double rotationsPerSecond, double radialDelta);

    /// <summary>
    /// Gravity in the phone's axes: X to its right, Y towards its bottom, Z out of its screen.
    /// </summary>
    public struct GVector
    {
        public double X;
        public double Y;
        public double Z;

        public GVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public GVector Normalize()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z);
            return new GVector(X / length, Y / length, Z / length);
        }
    }

    /// <summary>
    /// The pointer at the screen's centre is a phone lying flat (gravity straight down its back);
    /// at an edge of the screen the phone is tilted 45 degrees towards that edge.
    /// </summary>
    public class HTCGSensor : IDisposable
    {
        public GVector GetGVector()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Point pointer = Cursor.Position;
            double x = (pointer.X - screen.Left - screen.Width / 2.0) / (screen.Width / 2.0);
            double y = (pointer.Y - screen.Top - screen.Height / 2.0) / (screen.Height / 2.0);
            return new GVector(x, y, -1.0);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Each notch of the mouse wheel turns the wheel by a fixed part of a turn, up for positive.
    /// </summary>
    public class HTCNavSensor : IDisposable
    {
        private const double TurnPerNotch = 0.25;

        public event NavSensorMoveHandler Rotated;

        private Control window;
        private DateTime lastNotch = DateTime.Now;

        public HTCNavSensor(Control form)
        {
            window = form;
            window.MouseWheel += OnMouseWheel;
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            DateTime now = DateTime.Now;
            double seconds = Math.Max((now - lastNotch).TotalSeconds, 0.001);
            lastNotch = now;
            double radialDelta = Math.Sign(e.Delta) * TurnPerNotch;
            if (Rotated != null)
                Rotated(radialDelta / seconds, radialDelta);
        }

        public void Dispose()
        {
            window.MouseWheel -= OnMouseWheel;
        }
    }
}
