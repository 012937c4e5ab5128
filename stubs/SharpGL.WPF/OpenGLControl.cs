// Stand-in for the SharpGL WPF control: a black area that raises the control's events the way
// the renderer does (OpenGLInitialized once when loaded, Resized on each size change,
// OpenGLDraw from a timer while shown) and draws nothing of what the handlers send.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SharpGL.WPF
{
    public class OpenGLControl : FrameworkElement
    {
        private readonly OpenGL gl = new OpenGL();
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        private bool initialized;

        public event OpenGLEventHandler OpenGLInitialized;
        public event OpenGLEventHandler Resized;
        public event OpenGLEventHandler OpenGLDraw;

        public OpenGLControl()
        {
            timer.Tick += (sender, e) => OpenGLDraw?.Invoke(this, new OpenGLEventArgs(gl));
            Loaded += (sender, e) =>
            {
                if (!initialized)
                {
                    initialized = true;
                    OpenGLInitialized?.Invoke(this, new OpenGLEventArgs(gl));
                }
                timer.Start();
            };
            Unloaded += (sender, e) => timer.Stop();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            gl.RenderContextProvider.Width = (int)sizeInfo.NewSize.Width;
            gl.RenderContextProvider.Height = (int)sizeInfo.NewSize.Height;
            Resized?.Invoke(this, new OpenGLEventArgs(gl));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        }
    }
}
