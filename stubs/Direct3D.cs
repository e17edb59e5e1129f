// Stand-in for Direct3D Mobile (Microsoft.WindowsMobile.DirectX.Direct3D), a renderer this machine
// lacks. The device draws with System.Drawing into a back buffer and copies it onto the window.
// Render, fog, blending, z-buffer and culling states are kept, not applied.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.DirectX.Direct3D
{
    public enum Pool { SystemMemory, VideoMemory, Managed }
    public enum Usage { None }
    public enum LockFlags { None }
    public enum PrimitiveType { LineList, TriangleFan }
    public enum DeviceType { Default }
    public enum CreateFlags { None }
    public enum SwapEffect { Discard }
    public enum DepthFormat { D24S8 }
    [Flags]
    public enum ClearFlags { Target = 1, ZBuffer = 2 }
    public enum Cull { None }
    public enum Blend { SourceAlpha, InvSourceAlpha }
    public enum TextureOperation { Modulate, SelectArg1 }
    public enum TextureArgument { Diffuse, TextureColor }
    public enum FogMode { Linear }
    [Flags]
    public enum VertexFormats { Position = 1, Diffuse = 2, Texture1 = 4 }

    public class DeviceLostException : Exception { }
    public class DeviceNotResetException : Exception { }
    public class DriverUnsupportedException : Exception { }

    public class PresentParameters
    {
        public bool Windowed;
        public int BackBufferWidth;
        public int BackBufferHeight;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
    }

    public static class CustomVertex
    {
        public struct PositionColored
        {
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
            public float X, Y, Z;
            public int Color;

            public PositionColored(float x, float y, float z, int color)
            {
                X = x;
                Y = y;
                Z = z;
                Color = color;
            }
        }

        public struct PositionTextured
        {
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
            public float X, Y, Z, Tu, Tv;

            public PositionTextured(float x, float y, float z, float u, float v)
            {
                X = x;
                Y = y;
                Z = z;
                Tu = u;
                Tv = v;
            }
        }
    }

    /// <summary>
    /// Holds an array of the vertex type it was made for; Lock hands out that array itself.
    /// </summary>
    public class VertexBuffer : IDisposable
    {
        internal Array Vertices;

        public VertexBuffer(Type vertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
        {
            Vertices = Array.CreateInstance(vertexType, numVerts);
        }

        public Array Lock(int offsetToLock, LockFlags flags)
        {
            return Vertices;
        }

        public void Unlock()
        {
        }

        public void Dispose()
        {
            Vertices = null;
        }
    }

    public class Texture : IDisposable
    {
        internal Image Image;

        internal Texture(Image image)
        {
            Image = image;
        }

        public void Dispose()
        {
            Image.Dispose();
        }
    }

    /// <summary>
    /// Loads with System.Drawing, which throws on a missing or unreadable image.
    /// </summary>
    public static class TextureLoader
    {
        public static Texture FromFile(Device device, string srcFile)
        {
            return new Texture(new Bitmap(srcFile));
        }

        public static Texture FromStream(Device device, Stream stream)
        {
            return new Texture(new Bitmap(stream));
        }
    }

    public class Transforms
    {
        public Matrix World = Matrix.Identity;
        public Matrix View = Matrix.Identity;
        public Matrix Projection = Matrix.Identity;
    }

    public class RenderStates
    {
        public Cull CullMode;
        public bool ZBufferEnable, Lighting, AlphaBlendEnable, TexturePerspective, FogEnable;
        public Blend SourceBlend, DestinationBlend;
        public Color FogColor;
        public FogMode FogVertexMode;
        public float FogStart, FogEnd;
    }

    public class TextureStage
    {
        public TextureOperation ColorOperation, AlphaOperation;
        public TextureArgument ColorArgument1, ColorArgument2, AlphaArgument1;
    }

    /// <summary>
    /// A change of the window's client size since the device was made or last reset loses the device,
    /// as a screen rotation does on the phone: Present then throws until Reset.
    /// </summary>
    public class Device : IDisposable
    {
        public readonly Transforms Transform = new Transforms();
        public readonly RenderStates RenderState = new RenderStates();
        public readonly TextureStage[] TextureState = { new TextureStage() };
        public event EventHandler DeviceLost;
        public event EventHandler DeviceReset;

        private Control window;
        private Size windowSize;
        private Bitmap backBuffer;
        private Graphics backGraphics;
        private VertexBuffer stream;
        private Texture texture;
        private bool lost;
        private bool dispatching;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, PresentParameters presentationParameters)
        {
            window = renderWindow;
            CreateBackBuffer(presentationParameters);
        }

        private void CreateBackBuffer(PresentParameters parameters)
        {
            backBuffer = new Bitmap(parameters.BackBufferWidth, parameters.BackBufferHeight);
            backGraphics = Graphics.FromImage(backBuffer);
            windowSize = window.ClientSize;
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            backGraphics.Clear(color);
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes)
        {
            stream = streamData;
        }

        public void SetTexture(int stage, Texture texture)
        {
            this.texture = texture;
        }

        /// <summary>
        /// LineList draws lines in the vertex colour; TriangleFan draws the bound texture over the
        /// projected quad. A primitive with a vertex behind the eye is skipped.
        /// </summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            Matrix m = Transform.World * Transform.View * Transform.Projection;
            if (primitiveType == PrimitiveType.LineList)
            {
                CustomVertex.PositionColored[] v = (CustomVertex.PositionColored[])stream.Vertices;
                for (int i = startVertex; i < startVertex + 2 * primitiveCount; i += 2)
                {
                    PointF? a = Project(m, v[i].X, v[i].Y, v[i].Z);
                    PointF? b = Project(m, v[i + 1].X, v[i + 1].Y, v[i + 1].Z);
                    if (a.HasValue && b.HasValue)
                        using (Pen pen = new Pen(Color.FromArgb(v[i].Color)))
                            backGraphics.DrawLine(pen, a.Value, b.Value);
                }
            }
            else if (texture != null)
            {
                CustomVertex.PositionTextured[] v = (CustomVertex.PositionTextured[])stream.Vertices;
                RectangleF quad = RectangleF.Empty;
                for (int i = startVertex; i < startVertex + primitiveCount + 2; i++)
                {
                    PointF? p = Project(m, v[i].X, v[i].Y, v[i].Z);
                    if (!p.HasValue)
                        return;
                    RectangleF corner = new RectangleF(p.Value, SizeF.Empty);
                    quad = i == startVertex ? corner : RectangleF.Union(quad, corner);
                }
                backGraphics.DrawImage(texture.Image, quad);
            }
        }

        private PointF? Project(Matrix m, float x, float y, float z)
        {
            float[] p = m.Transform(x, y, z);
            if (p[3] <= 0)
                return null;
            return new PointF((p[0] / p[3] + 1) / 2 * backBuffer.Width, (1 - p[1] / p[3]) / 2 * backBuffer.Height);
        }

        /// <summary>
        /// Copies the back buffer onto the window, then lets the window's other messages run, so that
        /// its child controls paint while the program renders from OnPaint. A Present from within
        /// those messages does not run them again, so that a modal dialog's loop gets control back
        /// after each frame.
        /// </summary>
        public void Present()
        {
            if (lost || window.ClientSize != windowSize)
            {
                lost = true;
                throw new DeviceLostException();
            }
            using (Graphics g = window.CreateGraphics())
                g.DrawImage(backBuffer, window.ClientRectangle);
            if (dispatching)
                return;
            dispatching = true;
            try
            {
                Application.DoEvents();
            }
            finally
            {
                dispatching = false;
            }
            // DoEvents takes the quit message that closing the window posts, and the program's
            // message loop would wait for it forever: end the program as that loop would.
            if (window.IsDisposed)
                Environment.Exit(0);
        }

        public void TestCooperativeLevel()
        {
            if (lost)
                throw new DeviceNotResetException();
        }

        public void Reset(PresentParameters presentationParameters)
        {
            if (DeviceLost != null)
                DeviceLost(this, EventArgs.Empty);
            Dispose();
            CreateBackBuffer(presentationParameters);
            lost = false;
            if (DeviceReset != null)
                DeviceReset(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            backGraphics.Dispose();
            backBuffer.Dispose();
        }
    }
}
