/*
 * Stand-in for AutoCAD's graphics system (Autodesk.AutoCAD.GraphicsSystem): an off-screen device
 * and view that draw a line black on white with System.Drawing. It is no renderer beyond that.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD
{
    public sealed class UniqueString
    {
        UniqueString() { }
        public static UniqueString Intern(string value) => new UniqueString();
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything a view can draw.</summary>
    public abstract class Drawable { }
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
    /// <summary>The stand-in has one kernel, which meets every requirement.</summary>
    public sealed class KernelDescriptor
    {
        public void addRequirement(UniqueString requirement) { }
    }

    public sealed class GraphicsKernel
    {
        internal GraphicsKernel() { }
    }

    public sealed class Manager
    {
        internal Manager() { }
        public static GraphicsKernel AcquireGraphicsKernel(KernelDescriptor descriptor) => new GraphicsKernel();
        public static void ReleaseGraphicsKernel(GraphicsKernel kernel) { }
        public Device GetOffScreenDevice(GraphicsKernel kernel) => new Device();
        public View CreateAutoCADView(GraphicsKernel kernel, GraphicsInterface.Drawable drawable) => new View(drawable);
    }

    public sealed class Device : IDisposable
    {
        internal Size size = new Size(1, 1);
        public Color BackgroundColor { get; set; } = Color.Black;
        public void OnSize(Size value) { size = value; }
        /// <summary>A view draws on the one device it was added to.</summary>
        public bool Add(View view) { view.device = this; return true; }
        public bool Erase(View view) { bool added = view.device == this; if (added) view.device = null; return added; }
        public void Update() { }
        public void Dispose() { }
    }

    public sealed class View : IDisposable
    {
        readonly GraphicsInterface.Drawable drawable;
        internal Device device;
        Point3d position = new Point3d(0, 0, 1), target = Point3d.Origin;
        Vector3d up = Vector3d.YAxis;
        double width = 1, height = 1;
        internal View(GraphicsInterface.Drawable drawable) { this.drawable = drawable; }

        public void SetView(Point3d position, Point3d target, Vector3d upVector, double fieldWidth, double fieldHeight)
        {
            this.position = position; this.target = target; up = upVector; width = fieldWidth; height = fieldHeight;
        }

        /// <summary>
        /// Draws the view as a parallel projection onto the plane facing the camera, the field
        /// filling the device, and returns the part the rectangle covers.
        /// </summary>
        public Bitmap GetSnapshot(Rectangle rectangle)
        {
            if (device == null) throw new InvalidOperationException("The view is not on a device.");
            using (var image = new Bitmap(device.size.Width, device.size.Height))
            {
            Vector3d toward = (position - target).GetNormal(), right = up.CrossProduct(toward).GetNormal(), top = toward.CrossProduct(right);
            Func<Point3d, PointF> map = p => new PointF(
                (float)(device.size.Width / 2.0 + (p - target).DotProduct(right) * device.size.Width / width),
                (float)(device.size.Height / 2.0 - (p - target).DotProduct(top) * device.size.Height / height));
            using (Graphics graphics = Graphics.FromImage(image))
            using (var pen = new Pen(Color.Black, 1))
            {
                graphics.Clear(device.BackgroundColor);
                if (drawable is Line line) graphics.DrawLine(pen, map(line.StartPoint), map(line.EndPoint));
            }
            return image.Clone(rectangle, image.PixelFormat);
            }
        }

        public void Dispose() { }
    }
}
