using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Elvidor.Controls
{
    /// <summary>
    /// 播放GIF动画的图片控件（如加载中的动画）：Gif是GIF文件的地址（pack URI或文件路径），
    /// 控件显示在界面上时按各帧的延时循环播放
    /// </summary>
    public class GIFControl : Image
    {
        // GIF没有给出延时（或为0）时每帧显示的时间
        private static readonly TimeSpan DefaultFrameDelay = TimeSpan.FromMilliseconds(100);

        private string _gif;
        private BitmapFrame[] _frames;
        private int _frameIndex;
        private DispatcherTimer _timer;

        public GIFControl()
        {
            this.Loaded += (sender, e) => StartAnimation();
            this.Unloaded += (sender, e) => StopAnimation();
        }

        public string Gif
        {
            get { return _gif; }
            set
            {
                _gif = value;
                StopAnimation();
                _frames = null;
                this.Source = null;
                if (!string.IsNullOrEmpty(value))
                {
                    // 相对地址指程序资源，如 /images/loading.gif
                    Uri uri;
                    if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
                    {
                        uri = new Uri("pack://application:,,,/" + value.TrimStart('/'));
                    }
                    GifBitmapDecoder decoder = new GifBitmapDecoder(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    _frames = new BitmapFrame[decoder.Frames.Count];
                    decoder.Frames.CopyTo(_frames, 0);
                    _frameIndex = 0;
                    this.Source = _frames[0];
                    if (this.IsLoaded)
                    {
                        StartAnimation();
                    }
                }
            }
        }

        private void StartAnimation()
        {
            if (_frames != null && _frames.Length > 1 && _timer == null)
            {
                _timer = new DispatcherTimer(FrameDelay(_frames[_frameIndex]), DispatcherPriority.Render, OnFrameTimer, this.Dispatcher);
                _timer.Start();
            }
        }

        private void StopAnimation()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }

        private void OnFrameTimer(object sender, EventArgs e)
        {
            _frameIndex = (_frameIndex + 1) % _frames.Length;
            this.Source = _frames[_frameIndex];
            _timer.Interval = FrameDelay(_frames[_frameIndex]);
        }

        private static TimeSpan FrameDelay(BitmapFrame frame)
        {
            // 图形控制扩展中的延时以1/100秒为单位
            BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
            object delay = metadata == null ? null : metadata.GetQuery("/grctlext/Delay");
            if (delay is ushort && (ushort)delay > 0)
            {
                return TimeSpan.FromMilliseconds((ushort)delay * 10);
            }
            return DefaultFrameDelay;
        }
    }
}
