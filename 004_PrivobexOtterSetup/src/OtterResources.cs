/*
 * Holds frozen WPF resources for the installer's appearance: a purple brush built lazily on first
 * use, and a helper that turns geometry into a white-filled image.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Privobex.Otter.Setup
{
    internal static class OtterResources
    {
        /// <summary>
        /// Once frozen, the brush is read-only and can be used from any thread.
        /// </summary>
        private static readonly Lazy<Brush> otterPurpleBrush = new Lazy<Brush>(() => Freeze(new SolidColorBrush(Color.FromRgb(145, 99, 170))));

        public static Brush OtterPurpleBrush => otterPurpleBrush.Value;

        private static DrawingImage CreateImage(StreamGeometry geometry)
        {
            var image = new DrawingImage(new GeometryDrawing(Brushes.White, null, geometry));
            image.Freeze();
            return image;
        }
        private static T Freeze<T>(T instance) where T : Freezable
        {
            instance.Freeze();
            return instance;
        }
    }
}
