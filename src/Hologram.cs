/*
 * Builds and draws a textured square and a single line segment with Direct3D Mobile. The
 * constructor loads a PNG from the Resources folder beside the running assembly and fills two
 * vertex buffers once, sized from the given radius and length. The draw methods do no setup of
 * their own: each overwrites the device's world transform and stream source 0, then issues one
 * draw call. Dispose releases both buffers and the texture and suppresses the finalizer.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsMobile.DirectX.Direct3D;
using Microsoft.WindowsMobile.DirectX;
using Microsoft.Win32;

namespace Diamond_Hologram_MD3DM
{
    internal class Disc
    {
        /// <summary>
        /// Shared with the caller; each draw call overwrites its world transform.
        /// </summary>
        private Device device;
        private VertexBuffer disc;
        private VertexBuffer line;

        /// <summary>
        /// Half the side of the square: radius 2 puts the corners at ±2, giving a 4 by 4 quad.
        /// </summary>
        private float discRadius;
        /// <summary>
        /// The line runs from the local origin along +Z for this distance.
        /// </summary>
        private float discLineLength;
        private Texture textureRedDisc;
        /// <summary>
        /// White is converted to an ARGB int once and written into both line vertices.
        /// </summary>
        private int lineColor;

        public Disc(Device dev, float radius, float length)
        {
            device = dev;
            discRadius = radius;
            discLineLength = length;
            lineColor = System.Drawing.Color.White.ToArgb();

            // CodeBase locates the assembly, and its directory anchors the texture path. If the
            // load throws, neither vertex buffer is created.
            String path = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            string stPath = System.IO.Path.GetDirectoryName(path);
            string texRedDisc = stPath + "\\Resources\\red_target128.png";

            textureRedDisc = TextureLoader.FromFile(device, texRedDisc);

            disc = CreateDiscVertexBuffer(device);
            line = CreateLineVertexBuffer(device);
        }

        /// <summary>
        /// The finalizer releases the same resources as Dispose. Dispose suppresses it so they are
        /// not released twice. A constructor that threw leaves some of them null.
        /// </summary>
        ~Disc()
        {
            if (disc != null)
                disc.Dispose();
            if (line != null)
                line.Dispose();
            if (textureRedDisc != null)
                textureRedDisc.Dispose();
        }

        VertexBuffer CreateDiscVertexBuffer(Device device)
        {
            // Four vertices are enough for two triangles drawn as a fan.
            VertexBuffer vb = new VertexBuffer(typeof(CustomVertex.PositionTextured),
                                    4, device, Usage.None,
                                    CustomVertex.PositionTextured.Format,
                                    Pool.VideoMemory);

            PopulateDiscVertexBuffer(vb);

            return vb;
        }

        VertexBuffer CreateLineVertexBuffer(Device device)
        {
            // Two vertices form the single segment of a line list.
            VertexBuffer vb = new VertexBuffer(typeof(CustomVertex.PositionColored),
                                    2, device, Usage.None,
                                    CustomVertex.PositionColored.Format,
                                    Pool.VideoMemory);

            PopulateLineVertexBuffer(vb);

            return vb;
        }

        void PopulateDiscVertexBuffer(VertexBuffer vb)
        {
            // Locking at offset 0 exposes the whole buffer as a typed array, and Unlock must run
            // before the buffer is drawn.
            CustomVertex.PositionTextured[] verts =
                (CustomVertex.PositionTextured[])vb.Lock(0, LockFlags.None);

            int i = 0;
            // The corners go top-left, bottom-left, bottom-right, top-right, so the fan makes
            // triangles (0,1,2) and (0,2,3). V is 0 at the top edge, and every vertex has Z 0.
            verts[i++] = new CustomVertex.PositionTextured(-discRadius, discRadius, 0, 0.0f, 0.0f);
            verts[i++] = new CustomVertex.PositionTextured(-discRadius, -discRadius, 0, 0.0f, 1.0f);
            verts[i++] = new CustomVertex.PositionTextured(discRadius, -discRadius, 0, 1.0f, 1.0f);
            verts[i++] = new CustomVertex.PositionTextured(discRadius, discRadius, 0, 1.0f, 0.0f);

            vb.Unlock();
        }

        void PopulateLineVertexBuffer(VertexBuffer vb)
        {
            CustomVertex.PositionColored[] verts =
                (CustomVertex.PositionColored[])vb.Lock(0, LockFlags.None);

            int i = 0;
            verts[i++] = new CustomVertex.PositionColored(0, 0, 0, lineColor);
            verts[i++] = new CustomVertex.PositionColored(0, 0, discLineLength, lineColor);

            vb.Unlock();
        }

        public void DrawDisc(Vector3 location, float zoom, DiscType type)
        {
            // Vector3 is a struct, so the caller's value is unchanged. For example, Z 5 with zoom
            // 2 translates to Z 3.
            location.Z = location.Z - zoom;
            device.Transform.World = Matrix.Translation(location);
            device.SetStreamSource(0, disc, 0);

            switch (type)
            {
                case DiscType.Blue:
                    device.SetTexture(0, textureRedDisc);
                    break;
                case DiscType.Red:
                    device.SetTexture(0, textureRedDisc);
                    break;
            }

            // Draws two triangles from the fan, then empties texture stage 0 for later drawing.
            device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
            device.SetTexture(0, null);
        }

        public void DrawLine(Vector3 location, float zoom)
        {
            location.Z = location.Z - zoom;
            device.Transform.World = Matrix.Translation(location);
            device.SetStreamSource(0, line, 0);

            // One primitive is drawn from the two vertices.
            device.DrawPrimitives(PrimitiveType.LineList, 0, 1);
        }

        public void Dispose()
        {
            // Unlike the finalizer, these calls do not check for null.
            disc.Dispose();
            line.Dispose();
            textureRedDisc.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    public enum DiscType { Red = 0, Blue = 1 };
}
