/*
 * Draws an open box of grid lines, four walls, with Direct3D Mobile. The constructor builds one
 * system-memory vertex buffer that holds a square of lines on the unit square. Draw renders that
 * same buffer four times, each with its own world transform, to place it as the right, left, top
 * and bottom walls. Dispose and the finalizer both release the buffer.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.WindowsMobile.DirectX;
using Microsoft.WindowsMobile.DirectX.Direct3D;

namespace Diamond_Hologram_MD3DM
{
  class Grid
  {
    Microsoft.WindowsMobile.DirectX.Direct3D.Device device;
    Microsoft.WindowsMobile.DirectX.Direct3D.VertexBuffer vbGrid;
    private int gridColor;

    private float gridWidth;
    private float gridHeight;
    private float gridDepth;
    private int numGridLines;
    private float aspect;

    public Grid(Microsoft.WindowsMobile.DirectX.Direct3D.Device dev, float width, float height, float depth, int numgridlines, System.Drawing.Color color)
    {
      device = dev;
      gridWidth = width;
      gridHeight = height;
      numGridLines = numgridlines;
      gridDepth = depth;
      // Width over height, which Draw uses as the box's horizontal extent, while the box height
      // stays at 1.
      aspect = width / height;
      gridColor = color.ToArgb();
      vbGrid = CreateGridVertexBuffer(device);
    }
    ~Grid() 
    {
      if (vbGrid != null)
        vbGrid.Dispose();
    }

    private VertexBuffer CreateGridVertexBuffer(Microsoft.WindowsMobile.DirectX.Direct3D.Device dev)
    {
      // Sized in vertices; PopulateGridVertexBuffer fills the first 4 * (numGridLines + 1) of
      // them.
      VertexBuffer vb = new VertexBuffer(
          typeof(CustomVertex.PositionColored),
          4 * (numGridLines + 2),
          dev,
          0,
          CustomVertex.PositionColored.Format,
          Pool.SystemMemory);
      PopulateGridVertexBuffer(vb);
      return vb;
    }


    private void PopulateGridVertexBuffer(VertexBuffer vb)
    {
      // i takes the even values 0..2n, so i * gridIncrement / 2 / gridWidth reduces to (i/2)/n.
      // With 4 grid lines, the lines fall at 0, 0.25, 0.5, 0.75 and 1, inside the unit square
      // whatever the width.
      float gridIncrement = gridWidth / numGridLines;
      CustomVertex.PositionColored[] vertices = (CustomVertex.PositionColored[])vb.Lock(0, 0);
      int index = 0;
      // Horizontal lines
      for (int i = 0; i <= numGridLines * 2; i += 2)
      {
        // Each pass adds a segment at fixed x, from y = 0 to y = 1, and the next loop adds the
        // matching segments at fixed y.
        vertices[index] = new CustomVertex.PositionColored(
            i * gridIncrement / 2 / gridWidth,
            0,
            0,
            gridColor);
        index++;
        vertices[index] = new CustomVertex.PositionColored(
            i * gridIncrement / 2 / gridWidth,
            1,
            0,
            gridColor);
        index++;
      }
      // Vertical lines
      for (int i = 0; i <= numGridLines * 2; i += 2)
      {
        vertices[index] = new CustomVertex.PositionColored(
            0,
            i * gridIncrement / 2 / gridWidth,
            0,
            gridColor);
        index++;
        vertices[index] = new CustomVertex.PositionColored(
            1,
            i * gridIncrement / 2 / gridWidth,
            0,
            gridColor);
        index++;
      }
      vb.Unlock();
    }


    public void Draw(float zoom)
    {
      device.SetStreamSource(0, vbGrid, 0);
      
      // Right wall
      device.Transform.World = Matrix.Translation(new Microsoft.WindowsMobile.DirectX.Vector3(-0.5f, -0.5f,  0f));
      // Matrices apply in the order they are multiplied. The square is first centred on the
      // origin, then stretched in x to half the grid depth, before it is turned.
      device.Transform.World *= Matrix.Scaling(new Microsoft.WindowsMobile.DirectX.Vector3(1f * gridDepth / 2, 1f, 1f));
      // A quarter turn about Y stands the square in the YZ plane, so its depth-scaled side runs
      // along Z.
      device.Transform.World *= Matrix.RotationY((float)Math.PI * 0.5f);
      // Places the wall at x = 0.5 * aspect and shifts it by a quarter of gridDepth, so it spans z
      // from 0 to gridDepth / 2.
      device.Transform.World *= Matrix.Translation(new Microsoft.WindowsMobile.DirectX.Vector3(0.5f * aspect, 0f, 1f * 0.5f * gridDepth / 2));
      // The LineList count is in lines, and 2 * (numGridLines + 1) lines consume all the written
      // vertices.
      device.DrawPrimitives(PrimitiveType.LineList, 0, 2 * (numGridLines + 1));

      // Left wall
      device.Transform.World *= Matrix.Translation(new Microsoft.WindowsMobile.DirectX.Vector3(-1f * aspect, 0f, 0f));
      // This translation is appended to the right wall's matrix, which lands the copy at x = -0.5
      // * aspect.
      device.DrawPrimitives(PrimitiveType.LineList, 0, 2 * (numGridLines + 1));

      // Top wall
      device.Transform.World = Matrix.Translation(new Microsoft.WindowsMobile.DirectX.Vector3(-0.5f, -0.5f,  0f));
      // The matrix is rebuilt from scratch. Width scales to aspect and the y side to half the grid
      // depth, which the turn about X then lays along Z.
      device.Transform.World *= Matrix.Scaling(new Microsoft.WindowsMobile.DirectX.Vector3(aspect, 1f * gridDepth / 2, 1f));
      device.Transform.World *= Matrix.RotationX((float)Math.PI * 0.5f);
      device.Transform.World *= Matrix.Translation(new Microsoft.WindowsMobile.DirectX.Vector3(0f, 0.5f, 1f * 0.5f * gridDepth / 2));
      device.DrawPrimitives(PrimitiveType.LineList, 0, 2 * (numGridLines + 1));

      // Bottom wall
      device.Transform.World *= Matrix.Translation(new Microsoft.WindowsMobile.DirectX.Vector3(0f, -1f, 0f));
      // Moving the top wall down by the box height of 1 places the bottom wall at y = -0.5.
      device.DrawPrimitives(PrimitiveType.LineList, 0, 2 * (numGridLines + 1));
    }
    public void Dispose()
    {
      if (vbGrid != null)
      {
        vbGrid.Dispose();
        // Clearing the field makes the finalizer's null check skip a second dispose.
        vbGrid = null;
      }
    }
  }
}
