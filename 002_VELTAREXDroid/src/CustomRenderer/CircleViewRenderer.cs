/*
 * Clips a Xamarin.Forms box to a rounded rectangle on Android. OnElementChanged converts the
 * element's CornerRadius from dips to pixels. OnSizeChanged builds a clip path from the view
 * bounds and that radius. Draw clips the canvas to that path before the base box drawing, so the
 * radius and size must both be set before the first draw.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using VELTAREX.CustomRenderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace VELTAREX.Droid.CustomRenderer
{
    public class CircleViewRenderer : BoxRenderer
    {
        private float _cornerRadius;
        private RectF _bounds;
        private Path _path;

        public CircleViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<BoxView> e)
        {
            base.OnElementChanged(e);
            if (Element == null)
                return;

            var circle = (CircleView)Element;
            // ApplyDimension with Dip multiplies by the screen density: a CornerRadius of 10 on a
            // density-2 screen gives 20 pixels.
            _cornerRadius = TypedValue.ApplyDimension(ComplexUnitType.Dip, (float)circle.CornerRadius, Context.Resources.DisplayMetrics);
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // The path below is rebuilt on every call, but the bounds rectangle is replaced only
            // when the size really changed.
            if (w != oldw || h != oldh)
                _bounds = new RectF(0, 0, w, h);

            _path = new Path();
            _path.Reset();
            _path.AddRoundRect(_bounds, _cornerRadius, _cornerRadius, Path.Direction.Cw);
            _path.Close();
        }

        public override void Draw(Canvas canvas)
        {
            // Save and Restore keep the clip confined to this view's drawing, so later drawing on
            // the same canvas is not clipped.
            canvas.Save();
            canvas.ClipPath(_path);
            base.Draw(canvas);
            canvas.Restore();
        }
    }
}
