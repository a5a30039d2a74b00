// Stand-in for the SkiaSharp.Views.Forms package (the canvas a page draws on), which the package
// registry here does not serve. Only the members UWB.LE calls. There is no screen here: the phone
// has the canvas paint into a SkiaSharp raster surface when it is looked at.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public void InvalidateSurface()
        {
            // Nothing is on a screen to redraw; Snapshot paints what the view shows now.
        }

        public SKImage Snapshot(int width, int height)
        {
            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
            {
                surface.Canvas.Clear(SKColors.White);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                return surface.Snapshot();
            }
        }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }
}
