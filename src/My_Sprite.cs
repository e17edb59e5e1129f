using System;
using Microsoft.WindowsMobile.DirectX.Direct3D;
using System.Drawing;
using Microsoft.WindowsMobile.DirectX;

namespace Diamond_Hologram_MD3DM
{
    /// <summary>
    /// Owns two fixed vertex buffers and disposes the texture it holds, so the texture is released
    /// along with this object.
    /// </summary>
    class My_Sprite
    {
        Device device;
        VertexBuffer sprite;
        VertexBuffer line;

        private float discRadius;
        private float discLineLength;
        private int lineColor;
        private Texture mTexture;

        public My_Sprite(Device dev, float radius, float length, Texture texture)
        {
            device = dev;

            discRadius = radius;
            discLineLength = length;
            lineColor = Color.White.ToArgb();

            this.mTexture = texture;

            // Geometry is built once from the radius and length given here; later draws only move
            // it with a world transform.
            sprite = CreateSpriteVertexBuffer(device);
            line = CreateLineVertexBuffer(device);
        }

        // here we handle the cleanup.
        // in this case we want to release the vertex buffers and texture.
        ~My_Sprite()
        {
            if (sprite != null)
            {
                // The finalizer repeats the cleanup in case Dispose was never called.
                sprite.Dispose();
            }
            if (line != null)
            {
                line.Dispose();
            }
            if (mTexture != null)
            {
                mTexture.Dispose();
            }
        }

        /// <summary>
        /// Creates a vertex buffer with the sprite geometry data
        /// </summary>
        /// <param name="dev">Handle to a device</param>
        /// <returns>The vertex buffer</returns>
        private VertexBuffer CreateSpriteVertexBuffer(Device dev)
        {
            // this is just the sprite in 4 vertices
            VertexBuffer vb = new VertexBuffer(
                typeof(CustomVertex.PositionTextured),
                4, dev, Usage.None, CustomVertex.PositionTextured.Format, Pool.Managed);

            PopulateSpriteVertexBuffer(vb);
            return vb;
        }
        // Sprite/Disc vertex position
        //
        //  [V0]------[V1]
        //   |        / | 
        //   |      /   |
        //   |    /     |
        //   |  /       |
        //  [V2]------[V3]
        //

        private VertexBuffer CreateLineVertexBuffer(Device dev)
        {
            // this is just the line in 2 vertices
            VertexBuffer vb = new VertexBuffer(
                typeof(CustomVertex.PositionColored),
                2, dev, Usage.None, CustomVertex.PositionColored.Format, Pool.Managed);

            PopulateLineVertexBuffer(vb);
            return vb;
        }

        private void PopulateSpriteVertexBuffer(VertexBuffer vb)
        {
            // lock the vertex buffer
            CustomVertex.PositionTextured[] verts = (CustomVertex.PositionTextured[])vb.Lock(0, LockFlags.None);
            // The four writes below must match the vertex count of 4 given when the buffer was
            // created.
            int i = 0;

            // fill in the values of the vertices we never actually update the
            // vertex postions, we just need to fill them in once. When we draw
            // the sprite we use a transform to move the sprite around the screen
            verts[i++] = new CustomVertex.PositionTextured(-discRadius, discRadius, 0, 0, 0);
            // Vertices go around the square in order, so the fan around the first vertex covers
            // it: triangles (0,1,2) and (0,2,3). The texture is mapped with u,v = 0,0 at the
            // top-left corner.
            verts[i++] = new CustomVertex.PositionTextured(-discRadius, -discRadius, 0, 0, 1);
            verts[i++] = new CustomVertex.PositionTextured(discRadius, -discRadius, 0, 1, 1);
            verts[i++] = new CustomVertex.PositionTextured(discRadius, discRadius, 0, 1, 0);

            vb.Unlock();
        }

        private void PopulateLineVertexBuffer(VertexBuffer vb)
        {
            // lock the vertex buffer
            CustomVertex.PositionColored[] verts = (CustomVertex.PositionColored[])vb.Lock(0, LockFlags.None);
            int i = 0;

            // fill in the values of the vertices we never actually update the
            // vertex postions, we just need to fill them in once. When we draw
            // the line we use a transform to move it around the screen
            verts[i++] = new CustomVertex.PositionColored(0, 0, 0, lineColor);
            // The line runs from the draw location along +Z for discLineLength.
            verts[i++] = new CustomVertex.PositionColored(0, 0, discLineLength, lineColor);

            vb.Unlock();
        }

        // Draws the current sprite at the location given
        public void DrawDisc(Vector3 location, float zoom)
        {
            // The extra 0.001 keeps the disc off the line's start depth. For example, Z=5 and
            // zoom=2 put the disc at 2.999 and the line start at 3.
            location.Z -= zoom + 0.001f;
            // The location is a copy, so the Z change stays local. Each draw overwrites the world
            // transform.
            device.Transform.World = Matrix.Translation(location);
            device.SetStreamSource(0, sprite, 0);
            device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
        }

        public void DrawLine(Vector3 location, float zoom)
        {
            location.Z -= zoom;
            device.Transform.World = Matrix.Translation(location);
            device.SetStreamSource(0, line, 0);
            // One line primitive uses both vertices.
            device.DrawPrimitives(PrimitiveType.LineList, 0, 1);
        }

        public Texture MyTexture{
            get{
                return this.mTexture;
            }
            set{
                this.mTexture = value;
            }
        }

        public void Dispose()
        {
            if (sprite != null)
            {
                sprite.Dispose();
            }
            if (line != null)
            {
                line.Dispose();
            }
            if (mTexture != null)
            {
                mTexture.Dispose();
            }
            // Resources are already released, so the finalizer must not run again.
            GC.SuppressFinalize(this);
        }
    }
}
