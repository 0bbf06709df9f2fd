/*
 * Represents one item inside a garbage group: a path, a size or count, a check state and the
 * sources for its icon. When IsChecked changes it invokes RaisePropertyAction, which the owning
 * BaseGarbageModel assigns so that group selection flags refresh. IconImage picks one image from
 * the icon bytes, SystemIcon, the DefaultIcon resource path or a built-in default.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Elvidor.Business;
using System.IO;
using System.Windows;

namespace Elvidor.GarbageClean.Internal
{
    public class GarbageDetailInfor : ModelBase
    {
        /// <summary>
        /// Null until an owning model assigns it; invoked after each IsChecked set.
        /// </summary>
        public Action RaisePropertyAction;

        public GarbageDetailInfor(GarbageTypeEnum gt)
        {
            // The type is fixed here; the property below has no setter.
            _garbageTypeEnum = gt;
        }
        private GarbageTypeEnum _garbageTypeEnum = GarbageTypeEnum.CacheFiles;

        public GarbageTypeEnum GarbageTypeEnum
        {
            get { return _garbageTypeEnum; }
        }

        /// <summary>
        /// 文件路径（文件夹可为空）
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Items start checked, so new results count as selected until unchecked. The setter
        /// notifies and calls the callback even when the value is unchanged.
        /// </summary>
        private bool _IsChecked = true;
        public bool IsChecked
        {
            get
            {
                return _IsChecked;
            }
            set
            {
                _IsChecked = value;
                RaisePropertyChanged("IsChecked");

                if (RaisePropertyAction != null)
                    RaisePropertyAction();
            }
        }

        private string _defaultIcon = string.Empty;
        /// <summary>
        /// app 默认icon
        /// </summary>
        public string DefaultIcon
        {
            get { return _defaultIcon; }
            set
            {
                if (_defaultIcon != value)
                {
                    _defaultIcon = value;
                    RaisePropertyChanged("IconImage");
                }
            }
        }

        private string _desc = string.Empty;
        public string Desc
        {
            get { return _desc; }
            set
            {
                _desc = value;
                RaisePropertyChanged("Desc");
            }
        }

        private double _number = 0;
        /// <summary>
        ///大小或数量
        /// </summary>
        public double Number
        {
            get { return _number; }
            set
            {
                _number = value;
                RaisePropertyChanged("Number");
            }
        }
        /// <summary>
        /// 大小或数量
        /// </summary>
        public double CleanNumber { get; set; }

        private byte[] _iconData;
        /// <summary>
        /// app图标
        /// </summary>
        public byte[] Icon
        {
            get { return _iconData; }
            set
            {
                // Arrays are compared by reference, so refilling the same array raises no
                // IconImage notification.
                if (_iconData != value)
                {
                    _iconData = value;
                    RaisePropertyChanged("IconImage");
                }
            }
        }

        // 字段不用WPF类型：没有WPF的环境（测试）也能创建这个模型
        private object _systemIcon;
        /// <summary>
        /// Setting it raises no notification.
        /// </summary>
        public ImageSource SystemIcon { get { return (ImageSource)_systemIcon; } set { _systemIcon = value; } }

        public ImageSource IconImage
        {
            get
            {
                // Without icon bytes the fallback order is SystemIcon, then the DefaultIcon
                // resource, then the built-in default image; a new image is built on each read.
                if (Icon == null)
                {
                    if (SystemIcon != null)
                        return SystemIcon;

                    if (DefaultIcon != string.Empty && DefaultIcon != null)
                    {
                        BitmapImage imgbg = new BitmapImage(
                                new System.Uri(@"pack://application:,,," + DefaultIcon, UriKind.Absolute)
                            );
                        return imgbg;
                    }
                    else
                    {
                        BitmapImage imgbg = new BitmapImage(
                                new System.Uri("pack://application:,,,/images/app_default_icon.png", UriKind.Absolute)
                            );
                        return imgbg;
                    }

                }


                // Icon bytes are decoded through a memory stream; if this throws, the same
                // fallback order applies.
                try
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(Icon);
                    image.EndInit();
                    return image;
                }
                catch (Exception)
                {
                    if (SystemIcon != null)
                        return SystemIcon;

                    if (DefaultIcon != string.Empty && DefaultIcon != null)
                    {
                        BitmapImage imgbgggege = new BitmapImage(
                                new System.Uri(@"pack://application:,,," + DefaultIcon, UriKind.Absolute)
                            );
                        return imgbgggege;
                    }
                    else
                    {
                        BitmapImage imgbg = new BitmapImage(
                                new System.Uri("pack://application:,,,/images/app_default_icon.png", UriKind.Absolute)
                            );
                        return imgbg;
                    }
                }

            }
        }
    }
}
