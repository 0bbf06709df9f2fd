using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Elvidor.Controls
{
    /// <summary>
    /// 显示本机图片文件的控件（照片预览）：ImagePath为本机文件路径，图片一次读入内存，不锁定文件
    /// </summary>
    public class NativeImageControl : Image
    {
        public static readonly DependencyProperty ImagePathProperty = DependencyProperty.Register(
            "ImagePath", typeof(string), typeof(NativeImageControl), new PropertyMetadata(null, OnImagePathChanged));

        public NativeImageControl()
        {
            this.Stretch = System.Windows.Media.Stretch.Uniform;
        }

        public string ImagePath
        {
            get { return (string)GetValue(ImagePathProperty); }
            set { SetValue(ImagePathProperty, value); }
        }

        private static void OnImagePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NativeImageControl control = (NativeImageControl)d;
            string path = e.NewValue as string;
            control.Source = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                control.Source = image;
            }
            catch (Exception)
            {
                //不是可显示的图片时不显示
            }
        }
    }
}
