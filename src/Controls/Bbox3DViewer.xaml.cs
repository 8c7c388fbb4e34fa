/*
 * Draws boxes in an orbitable 3D scene using OpenGL 2.1 fixed-function immediate mode inside a
 * GLWpfControl. SetBboxes replaces the box list and requests a frame. Frames are drawn only on
 * request; each rebuilds the camera from the orbit angles, pan offsets and distance, then draws
 * the ground grid, axes, robot glyph and every box in that order. Mouse handlers update the shared
 * camera fields and then request a redraw: the wheel scales the frustum, a left drag orbits and a
 * middle drag pans. GL's Y axis is treated as up, so a box's z coordinate is drawn vertically.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AgroBase.Models;
using OpenTK.Graphics.OpenGL;
using OpenTK.Wpf;

namespace OperationControl.Controls
{
    public partial class Bbox3DViewer : UserControl
    {
        /// <summary>
        /// Half the side of the square ground grid in scene units; the default 12 gives lines from
        /// -12 to 12.
        /// </summary>
        public float GridHalf { get; set; } = 12f;
        /// <summary>
        /// Robot glyph size: RobotL is its extent along +X from a rear edge at -0.1, and RobotHalfW
        /// is half its width along Z.
        /// </summary>
        public float RobotHalfW { get; set; } = 0.30f;
        public float RobotL { get; set; } = 0.60f;
        public Bbox3DViewer()
        {
            InitializeComponent();

            // Version 2.1 keeps the fixed-function calls (Begin/End, matrix stacks, Frustum)
            // available, and with RenderContinuously off a frame is drawn only after Invalidate.
            var settings = new GLWpfControlSettings
            {
                MajorVersion = 2,
                MinorVersion = 1,
                RenderContinuously = false
            };
            GLHost.Start(settings);
            GLHost.Ready += OnGLReady;
            GLHost.Render += OnGLRender;
            // The viewport and frustum follow the host's size, so a resize rebuilds the projection.
            GLHost.SizeChanged += (_, __) => { UpdateProjection(); Invalidate(); };
            // mouse input
            this.GLHost.MouseWheel += OnWheel;
            this.GLHost.MouseDown += OnMouseDown;
            this.GLHost.MouseUp += OnMouseUp;
            this.GLHost.MouseMove += OnMouseMove;
        }

        /// <summary>
        /// Scales the frustum's half-extents: below 1 it narrows the view and magnifies, above 1 it
        /// widens it.
        /// </summary>
        private float zoom = 1.0f;
        private float cameraDist = 12.0f;   // initial distance
        private float rotX = 25f, rotY = 20f; // orbit angles (deg)
        private float panX = 0f, panY = 0f;   // pan offsets
        /// <summary>
        /// Pointer position at the last press or handled drag move; drag deltas are measured from
        /// it.
        /// </summary>
        private System.Windows.Point lastMouse;
        /// <summary>
        /// Set per button on press and cleared on release; if both are down, the left-button orbit
        /// takes precedence over panning.
        /// </summary>
        private bool dragLeft = false, dragMid = false;

        private readonly List<LivoxBboxModel> boxes = new();

        public void SetBboxes(IEnumerable<LivoxBboxModel> list)
        {
            // Replaces rather than appends, and a null list leaves no boxes. The sequence is
            // enumerated once here, so items added to it later appear only after another call.
            boxes.Clear();
            if (list != null) boxes.AddRange(list);
            Invalidate();
        }

        /// <summary>
        /// WPF请求触发重绘
        /// </summary>
        public void Invalidate()
        => GLHost.InvalidateVisual();

        private void OnGLReady()
        {
            GL.ClearColor(System.Drawing.Color.FromArgb(10, 12, 18));
            GL.Enable(EnableCap.DepthTest);
            UpdateProjection();
        }

        private void UpdateProjection()
        {
            // Skips until layout has given the host a height, so the viewport is never set to zero
            // size.
            if (GLHost.ActualHeight <= 0) return;
            GL.Viewport(0, 0, (int)GLHost.ActualWidth, (int)GLHost.ActualHeight);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            // An 800×400 host at zoom 1 gives aspect 2, so the near plane at 0.5 spans -2..2 by
            // -1..1; zoom 0.5 halves both and doubles the apparent size.
            float aspect = (float)GLHost.ActualWidth / MathF.Max(1f, (float)GLHost.ActualHeight);
            GL.Frustum(-aspect * zoom, aspect * zoom, -1 * zoom, 1 * zoom, 0.5f, 200f);
        }

        private void OnGLRender(TimeSpan _)
        {
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            // UpdateProjection leaves the projection matrix current, so switching back to
            // modelview before LoadIdentity is required.
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            // camera transform
            GL.Translate(panX, panY, -cameraDist);
            // The rotations act on the scene before the translation, so the view orbits the world
            // origin and the pan then shifts it in screen space. rotX tilts about X, and rotY
            // turns about the vertical Y axis.
            GL.Rotate(rotX, 1, 0, 0);
            GL.Rotate(rotY, 0, 1, 0);
            DrawGroundGrid(GridHalf, 1f);
            DrawAxes(2.0f);
            DrawRobotGlyph();

            // Boxes go last so their translucent faces blend over the grid, axes and glyph already
            // drawn. The d, w and h fields become DrawBox's X, Y and Z sizes.
            foreach (var b in boxes)
                DrawBox((float)b.cx, (float)b.cy, (float)b.cz, (float)b.d, (float)b.w, (float)b.h);
        }

        private void DrawGroundGrid(float half, float step)
        {
            GL.Disable(EnableCap.Lighting);
            GL.LineWidth(1f);

            GL.Begin(PrimitiveType.Lines);
            for (float x = -half; x <= half; x += step)
            {
                // Coordinates that are multiples of 5 get the brighter colour; with half 12 and
                // step 1, the lines at -10, -5, 0, 5 and 10 are highlighted among 25 per
                // direction.
                Color c = Math.Abs(x % 5) < 1e-3 ? System.Drawing.Color.FromArgb(90, 220, 220, 220) : System.Drawing.Color.FromArgb(40, 180, 180, 180);
                GL.Color3(c);
                // Placed just below y = 0, where the axes and glyph lie, so depth testing keeps
                // those on top.
                GL.Vertex3(x, -0.001, -half);
                GL.Vertex3(x, -0.001, half);
            }
            for (float z = -half; z <= half; z += step)
            {
                Color c = Math.Abs(z % 5) < 1e-3 ? System.Drawing.Color.FromArgb(90, 220, 220, 220) : System.Drawing.Color.FromArgb(40, 180, 180, 180);
                GL.Color3(c);
                GL.Vertex3(-half, -0.001, z);
                GL.Vertex3(half, -0.001, z);
            }
            GL.End();

            // Two 3-unit guide lines from the origin along +X and +Z, reaching past the 2-unit
            // axes.
            GL.LineWidth(2f);
            GL.Begin(PrimitiveType.Lines);
            GL.Color3(System.Drawing.Color.FromArgb(160, 80, 180, 255));
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(3, 0, 0);
            GL.Color3(System.Drawing.Color.FromArgb(160, 80, 255, 180));
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(0, 0, 3);
            GL.End();
        }

        private void DrawAxes(float len)
        {
            GL.LineWidth(2f);
            GL.Begin(PrimitiveType.Lines);
            GL.Color3(System.Drawing.Color.Red);
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(len, 0, 0);
            GL.Color3(System.Drawing.Color.Green);
            GL.Vertex3(0, 0, 0);
            // Blue runs along Y, the vertical axis, matching DrawBox, which draws a box's z as
            // GL's Y.
            GL.Vertex3(0, 0, len);
            GL.Color3(System.Drawing.Color.Blue);
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(0, len, 0);
            GL.End();
        }

        /// <summary>
        /// robot glyph: larger rectangle plus arrow
        /// </summary>
        private void DrawRobotGlyph()
        {
            // With the defaults, the glyph spans x from -0.1 to 0.6 and z from -0.3 to 0.3 on the
            // ground plane. It is drawn as a fill, then an outline, then a triangle whose tip at l
            // + 0.1 points along +X.
            float w = RobotHalfW, l = RobotL;
            GL.Color4(System.Drawing.Color.FromArgb(70, 0, 255, 255));
            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(-0.1, 0, -w);
            GL.Vertex3(l, 0, -w);
            GL.Vertex3(l, 0, w);
            GL.Vertex3(-0.1, 0, w);
            GL.End();

            GL.Color3(System.Drawing.Color.Cyan);
            GL.LineWidth(2f);
            GL.Begin(PrimitiveType.LineLoop);
            GL.Vertex3(-0.1, 0, -w);
            GL.Vertex3(l, 0, -w);
            GL.Vertex3(l, 0, w);
            GL.Vertex3(-0.1, 0, w);
            GL.End();

            GL.Begin(PrimitiveType.Triangles);
            GL.Color3(System.Drawing.Color.Cyan);
            GL.Vertex3(l + 0.1, 0, 0);
            GL.Vertex3(l - 0.1, 0, -0.1);
            GL.Vertex3(l - 0.1, 0, 0.1);
            GL.End();
        }

        private void DrawBox(float cx, float cy, float cz, float dx, float dy, float dz)
        {
            // Centre and size become min and max corners: cx 2 with dx 1 gives x from 1.5 to 2.5,
            // and likewise for y and z.
            float x0 = cx - dx / 2, x1 = cx + dx / 2;
            float y0 = cy - dy / 2, y1 = cy + dy / 2;
            float z0 = cz - dz / 2, z1 = cz + dz / 2;

            // Blending is enabled only for the translucent faces and turned off before the
            // outline, so nothing drawn afterwards blends.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Color4(System.Drawing.Color.FromArgb(50, 255, 180, 0));
            // Every vertex is passed as (x, z, y), so the box's z range lies along GL's vertical
            // axis and its y range along GL's depth axis.
            GL.Begin(PrimitiveType.Quads);
            // +X
            GL.Vertex3(x1, z0, y0); GL.Vertex3(x1, z0, y1); GL.Vertex3(x1, z1, y1); GL.Vertex3(x1, z1, y0);
            // -X
            GL.Vertex3(x0, z0, y1); GL.Vertex3(x0, z0, y0); GL.Vertex3(x0, z1, y0); GL.Vertex3(x0, z1, y1);
            // +Z
            GL.Vertex3(x0, z0, y1); GL.Vertex3(x1, z0, y1); GL.Vertex3(x1, z1, y1); GL.Vertex3(x0, z1, y1);
            // -Z
            GL.Vertex3(x1, z0, y0); GL.Vertex3(x0, z0, y0); GL.Vertex3(x0, z1, y0); GL.Vertex3(x1, z1, y0);
            // top/bottom
            GL.Vertex3(x0, z1, y0); GL.Vertex3(x1, z1, y0); GL.Vertex3(x1, z1, y1); GL.Vertex3(x0, z1, y1);
            GL.Vertex3(x0, z0, y1); GL.Vertex3(x1, z0, y1); GL.Vertex3(x1, z0, y0); GL.Vertex3(x0, z0, y0);
            GL.End();
            GL.Disable(EnableCap.Blend);

            // Twelve edges as vertex pairs: four around the bottom, four around the top and four
            // verticals, using the same (x, z, y) order as the faces.
            GL.Color3(System.Drawing.Color.Orange);
            GL.LineWidth(2f);
            GL.Begin(PrimitiveType.Lines);
            Line(x0, z0, y0, x1, z0, y0);
            Line(x1, z0, y0, x1, z0, y1);
            Line(x1, z0, y1, x0, z0, y1);
            Line(x0, z0, y1, x0, z0, y0);

            Line(x0, z1, y0, x1, z1, y0);
            Line(x1, z1, y0, x1, z1, y1);
            Line(x1, z1, y1, x0, z1, y1);
            Line(x0, z1, y1, x0, z1, y0);

            Line(x0, z0, y0, x0, z1, y0);
            Line(x1, z0, y0, x1, z1, y0);
            Line(x1, z0, y1, x1, z1, y1);
            Line(x0, z0, y1, x0, z1, y1);
            GL.End();

            void Line(float x0_, float z0_, float y0_, float x1_, float z1_, float y1_)
            {
                GL.Vertex3(x0_, z0_, y0_);
                GL.Vertex3(x1_, z1_, y1_);
            }
        }

        #region mouse input

        private void OnWheel(object s, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Wheel forward shrinks zoom by 10% to magnify, and wheel back grows it by 10%; from
            // 1, two notches forward give 0.81. The clamp keeps it within 0.2 to 4.
            zoom *= e.Delta > 0 ? 0.9f : 1.1f;
            zoom = Math.Clamp(zoom, 0.2f, 4.0f);
            // The frustum depends on zoom, so the projection must be rebuilt before the redraw.
            UpdateProjection();
            Invalidate();
        }

        private void OnMouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.GLHost.Focus();

            lastMouse = e.GetPosition(this.GLHost);
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) dragLeft = true;
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) dragMid = true;
            // Capture keeps move and release events arriving while the pointer is outside the
            // control during a drag.
            System.Windows.Input.Mouse.Capture(this.GLHost);
        }

        private void OnMouseUp(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) dragLeft = false;
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) dragMid = false;
            // Capture is released only once neither drag button is still down.
            if (!dragLeft && !dragMid) System.Windows.Input.Mouse.Capture(null);
        }

        private void OnMouseMove(object s, System.Windows.Input.MouseEventArgs e)
        {
            var p = e.GetPosition(this.GLHost);
            if (dragLeft)
            {
                float dx = (float)(p.X - lastMouse.X);
                float dy = (float)(p.Y - lastMouse.Y);
                // Half a degree per pixel; pitch is held within ±89° so the camera never tips over
                // the top.
                rotY += dx * 0.5f;
                rotX += dy * 0.5f;
                rotX = MathF.Max(-89f, MathF.Min(89f, rotX));
                lastMouse = p;
                Invalidate();
            }
            else if (dragMid)
            {
                float dx = (float)(p.X - lastMouse.X);
                float dy = (float)(p.Y - lastMouse.Y);
                panX += dx * 0.01f;
                // One hundredth of a unit per pixel; Y is subtracted because WPF's Y grows
                // downward while GL's grows upward.
                panY -= dy * 0.01f;
                lastMouse = p;
                Invalidate();
            }
        }

        #endregion
    }
}
