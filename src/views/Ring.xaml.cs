/*
 * Shows an animated GIF in an Image by composing every frame into a full-canvas bitmap ahead of
 * time. Those bitmaps are played through a repeating keyframe animation of Source. ImageSource
 * reads the GIF once, on its first assignment, using per-frame delay, disposal and position
 * metadata. IsRunning then starts the animation or removes it. XAML values reach these setters
 * through the two dependency properties' change callbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace cer_component.views
{
    /// <summary>
    /// Image that plays an animated GIF by swapping Source through a keyframe animation. Each
    /// keyframe is a full bitmap: the frame drawn over what the earlier frames' disposal leaves.
    /// </summary>
    public class Ring : Image
    {
        private GifBitmapDecoder m_gifDecoder;
        private ObjectAnimationUsingKeyFrames m_animation;

        public static readonly DependencyProperty ImageSourceProperty;
        public static readonly DependencyProperty IsRunningProperty;
        
        public Uri ImageSource
        {
            set
            {
                // Only the first assigned source is decoded. Later assignments are ignored.
                if ( null != m_gifDecoder ) return;
                // The whole image is loaded only for its pixel size and DPI, which set the canvas
                // of every composed frame.
                var fullImage = new BitmapImage(value);
                m_gifDecoder = new GifBitmapDecoder( value, 
                                                     BitmapCreateOptions.PreservePixelFormat, 
                                                     BitmapCacheOption.Default);
                m_animation = new ObjectAnimationUsingKeyFrames();
                TimeSpan time = TimeSpan.Zero;
                BitmapSource previousFrame = null;
                FrameInfo previousFrameInfo = null;
                foreach ( var frame in m_gifDecoder.Frames )
                {
                    FrameInfo frameInfo = FrameInfo.Get(frame);
                    BitmapSource composedFrame = MakeFrame( fullImage, 
                                                            frame, 
                                                            frameInfo, 
                                                            previousFrame, 
                                                            previousFrameInfo);
                    DiscreteObjectKeyFrame keyFrame = new DiscreteObjectKeyFrame(composedFrame, time);
                    m_animation.KeyFrames.Add(keyFrame);
                    // Each keyframe starts where the previous frame's delay ends. With delays of
                    // 50, 50 and 100 ms, keyframes fall at 0, 50 and 100 ms, and the cycle lasts
                    // 200 ms.
                    time += frameInfo.Delay;
                    // A frame restored to the previous one leaves the next frame the canvas it was
                    // drawn on.
                    if ( frameInfo.Method != FrameInfo.DisposalMethod.RestorePrevious )
                    {
                        previousFrame = composedFrame;
                        previousFrameInfo = frameInfo;
                    }
                }
                m_animation.Duration = time;
                m_animation.RepeatBehavior = RepeatBehavior.Forever;
                // The first composed frame becomes the base Source, which stays visible while no
                // animation runs.
                Source = ( System.Windows.Media.ImageSource ) m_animation.KeyFrames[0].Value;
            }
        }
        
        public bool IsRunning
        {
            set
            {
                if ( value ) StartAnimation();
                else StopAnimation();
            }
        }
        
        public void StartAnimation()
        {
            BeginAnimation(SourceProperty, m_animation);
        }
        
        public void StopAnimation()
        {
            // Passing null removes the animation from Source, so the base value, the first frame,
            // shows again.
            BeginAnimation(SourceProperty, null);
        }

        static Ring()
        {
            // Registered as BitmapImage, while the CLR setter takes a Uri. The change callback
            // bridges the two.
            ImageSourceProperty = DependencyProperty.Register("ImageSource", 
                                                              typeof(BitmapImage), 
                                                              typeof(Ring), 
                                                              new PropertyMetadata(null, OnImageSourceChanged));
            IsRunningProperty = DependencyProperty.Register("IsRunning", 
                                                            typeof(bool), 
                                                            typeof(Ring), 
                                                            new PropertyMetadata(false, OnIsRunningChanged));
        }

        private static void OnImageSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Ring ring = obj as Ring;
            if ( null == ring ) return;
            BitmapImage bitmapImage = args.NewValue as BitmapImage;
            if ( null == bitmapImage ) return;
            // Only the image's UriSource is used. The decoder reads the file again from that URI.
            ring.ImageSource = bitmapImage.UriSource;
        }

        private static void OnIsRunningChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Ring ring = obj as Ring;
            if (null == ring) return;
            // A value that is not a bool is ignored.
            if ( !( args.NewValue is bool ) ) return;
            ring.IsRunning = ( bool ) args.NewValue;
        }

        /// <summary>
        /// Builds one full-size frame: the previous composed frame stretched over the whole canvas,
        /// less its own area where it is restored to the background, then the raw frame at its own
        /// offset and size.
        /// </summary>
        private static BitmapSource MakeFrame( BitmapSource fullImage, 
                                               BitmapSource rawFrame, 
                                               FrameInfo frameInfo,
                                               BitmapSource previousFrame, 
                                               FrameInfo previousFrameInfo )
        {
            var visual = new DrawingVisual();
            using ( DrawingContext context = visual.RenderOpen() )
            {
                // The first frame has nothing underneath. Later frames keep the previous pixels
                // wherever they do not draw, except the area of a previous frame restored to the
                // (transparent) background.
                if ( previousFrame != null )
                {
                    // The previous frame is drawn over the whole canvas, because it is already
                    // full-size.
                    Rect rectangle = new Rect(0.0, 0.0, fullImage.PixelWidth, fullImage.PixelHeight);
                    Geometry clip = new RectangleGeometry(rectangle);
                    if ( previousFrameInfo.Method == FrameInfo.DisposalMethod.RestoreBackground )
                    {
                        // With RestoreBackground, the previous frame's own rectangle is cut out of
                        // the clip, so that area stays transparent under the new frame.
                        clip = new CombinedGeometry(GeometryCombineMode.Exclude, clip, new RectangleGeometry(previousFrameInfo.Rect));
                    }
                    context.PushClip(clip);
                    context.DrawImage(previousFrame, rectangle);
                    context.Pop();
                }
                // The raw frame is placed at its own offset and size from the metadata, not
                // stretched to the canvas.
                context.DrawImage(rawFrame, frameInfo.Rect);
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(fullImage.PixelWidth, 
                                                               fullImage.PixelHeight,
                                                               fullImage.DpiX,
                                                               fullImage.DpiY, 
                                                               PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return bitmap;
        }

        private class FrameInfo
        {
            public TimeSpan Delay { get; set; }
            public DisposalMethod Method { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double Left { get; set; }
            public double Top { get; set; }

            public Rect Rect
            {
                get
                {
                    return new Rect(Left, Top, Width, Height);
                }
            }

            public static FrameInfo Get(BitmapFrame frame)
            {
                // These defaults stand when metadata is missing: a 100 ms delay, Replace, the
                // frame's pixel size, and the origin. Any single missing query keeps its default.
                FrameInfo frameInfo = new FrameInfo()
                {
                    Delay = TimeSpan.FromMilliseconds(100.0),
                    Method = DisposalMethod.Replace,
                    Width = frame.PixelWidth,
                    Height = frame.PixelHeight,
                    Left = 0.0,
                    Top = 0.0
                };
                try
                {
                    BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
                    if (metadata != null)
                    {
                        ushort? delay = GetQueryOrNull<ushort>(metadata, "/grctlext/Delay");
                        // GIF delays are stored in hundredths of a second. For example, a stored 5
                        // becomes 50 ms.
                        if (delay.HasValue) frameInfo.Delay = TimeSpan.FromMilliseconds(10 * delay.Value);
                        byte? disposal = GetQueryOrNull<byte>(metadata, "/grctlext/Disposal");
                        // The raw byte is cast straight to DisposalMethod.
                        if (disposal.HasValue) frameInfo.Method = (DisposalMethod)disposal.Value;
                        ushort? width = GetQueryOrNull<ushort>(metadata, "/imgdesc/Width");
                        if (width.HasValue) frameInfo.Width = width.Value;
                        ushort? height = GetQueryOrNull<ushort>(metadata, "/imgdesc/Height");
                        if (height.HasValue) frameInfo.Height = height.Value;
                        ushort? left = GetQueryOrNull<ushort>(metadata, "/imgdesc/Left");
                        if (left.HasValue) frameInfo.Left = left.Value;
                        ushort? top = GetQueryOrNull<ushort>(metadata, "/imgdesc/Top");
                        if (top.HasValue) frameInfo.Top = top.Value;
                    }
                }
                catch (NotSupportedException)
                {
                }
                return frameInfo;
            }

            public enum DisposalMethod
            {
                Replace = 0,
                Combine = 1,
                RestoreBackground = 2,
                RestorePrevious = 3,
            }
        }

        /// <summary>
        /// Returns null when the query is absent or its value is null. Otherwise the value is
        /// unboxed to T.
        /// </summary>
        private static T? GetQueryOrNull<T>(BitmapMetadata metadata, string query) where T : struct
        {
            if ( metadata.ContainsQuery(query))
            {
                object obj = metadata.GetQuery(query);
                if (obj != null)
                    return (T)obj;
            }
            return null;
        }
    }
}
