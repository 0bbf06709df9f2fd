/*
 * Holds the phone-shell images and screen insets used to draw a device frame, looked up by model
 * name. A single lazily created PhoneBackgroundConfig registers one PhoneBackgroundRegisty per
 * model in its constructor. Each entry must leave a screen area of exactly 171 by 304, and a
 * mismatch throws while the singleton is being built. GetRegisty maps a model name to its entry
 * without regard to case and falls back to the "default" entry. Each entry derives its screen size
 * and margin variants from the image size and four insets, and creates its image on the WPF
 * dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Threading;

namespace Elvidor.Local.Internal
{
    public class PhoneBackgroundConfig
    {
        static PhoneBackgroundConfig singleton = null;
        /// <summary>
        /// The instance is created on first access. If any registration throws, the field stays
        /// null and the next access tries again.
        /// </summary>
        public static PhoneBackgroundConfig Singleton
        {
            get
            {
                if (singleton == null)
                {
                    singleton = new PhoneBackgroundConfig();
                }
                return singleton;
            }
        }

        /// <summary>
        /// Every registered entry's computed screen area must equal this size, so every model shows
        /// content at the same dimensions.
        /// </summary>
        private readonly int _checkedScreenWidth = 171;
        private readonly int _checkedScreenHeight = 304;
        private Dictionary<string, PhoneBackgroundRegisty> _backgndRegistyMap;

        private PhoneBackgroundConfig()
        {
            _backgndRegistyMap = new Dictionary<string, PhoneBackgroundRegisty>();
            //默认配置
            Register(new PhoneBackgroundRegisty("default", "/images/ConnectImage/image_phone_shell.png", 194, 389, 8, 30, 15, 55));
            Register(new PhoneBackgroundRegisty("n5117", "/images/ConnectImage/N5117.png", 209, 418, 14, 52, 24, 62));
            Register(new PhoneBackgroundRegisty("r2017", "/images/ConnectImage/R2017.png", 216, 420, 18, 49, 27, 67));
            Register(new PhoneBackgroundRegisty("r6007", "/images/ConnectImage/R6007.png", 207, 410, 15, 44, 21, 62));
            Register(new PhoneBackgroundRegisty("r7007", "/images/ConnectImage/R7007.png", 203, 402, 12, 41, 20, 57));
            Register(new PhoneBackgroundRegisty("r8007", "/images/ConnectImage/R8007.png", 200, 398, 11, 40, 18, 54));
            Register(new PhoneBackgroundRegisty("r831s", "/images/ConnectImage/R831S.png", 211, 416, 15, 49, 25, 63));
            Register(new PhoneBackgroundRegisty("x9007", "/images/ConnectImage/X9007.png", 191, 396, 6, 34, 14, 58));
            Register(new PhoneBackgroundRegisty("x909", "/images/ConnectImage/X909.png", 199, 400, 9, 33, 19, 63));
        }

        private void Register(PhoneBackgroundRegisty pbr)
        {
            // Example: the default entry is 194 by 389 with insets 8, 30, 15 and 55, which gives
            // 194-8-15 = 171 wide and 389-30-55 = 304 high, so it passes.
            if (pbr.ScreenSize.Width != _checkedScreenWidth || pbr.ScreenSize.Height != _checkedScreenHeight)
            {
                throw new InvalidOperationException("WARNNING: Invalid PhoneBackground Config For " + pbr.ModelName + ", ScreenSize=" + pbr.ScreenSize.ToString());
            }
            // Keys are lower-cased so lookups ignore case; Dictionary.Add throws if two entries
            // share a name after lower-casing.
            _backgndRegistyMap.Add(pbr.ModelName.ToLower(), pbr);
        }

        public PhoneBackgroundRegisty GetRegisty(string model)
        {
            PhoneBackgroundRegisty rv = null;
            // A null or empty model name and a name with no entry both return the default entry,
            // so the result is never null.
            if (String.IsNullOrEmpty(model))
            {
                return _backgndRegistyMap["default"];
            }
            if (!_backgndRegistyMap.TryGetValue(model.ToLower(), out rv))
            {
                return _backgndRegistyMap["default"];
            }
            else
            {
                return rv;
            }
        }
    }

    public class PhoneBackgroundRegisty
    {
        public PhoneBackgroundRegisty(string model, string bkgrndSource, int bkgrndWidth, int bkgrndHeight, int screenLeft, int screenTop, int screenRight, int screenBottom)
        {
            this.ModelName = model;

            if (bkgrndSource.StartsWith("/"))
            {
                string packUrl = "pack://application:,,," + bkgrndSource;
                // The BitmapImage is created on the dispatcher thread. When the constructor runs
                // on another thread, the load is queued with BeginInvoke, so BackgroundSource
                // stays null until the dispatcher runs it.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    this.BackgroundSource = new BitmapImage(new Uri(packUrl, UriKind.Absolute));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => this.BackgroundSource = new BitmapImage(new Uri(packUrl, UriKind.Absolute))));
                }
            }
            else
            {
                string packUrl = "pack://application:,,,/" + bkgrndSource;
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    this.BackgroundSource = new BitmapImage(new Uri(packUrl, UriKind.Absolute));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => this.BackgroundSource = new BitmapImage(new Uri(packUrl, UriKind.Absolute))));
                }
            }
            this.BackgroundSize = new Size(bkgrndWidth, bkgrndHeight);
            this.ScreenMargin = new Thickness(screenLeft, screenTop, screenRight, screenBottom);
            // On each axis the screen size is the image size minus both opposite insets, and
            // Register checks this result.
            this.ScreenSize = new Size(bkgrndWidth - screenLeft - screenRight, bkgrndHeight - screenTop - screenBottom);
            // These two variants keep the top inset and only one side inset, with the other values
            // set to zero.
            this.ScreenMarginNonRigthBottom = new Thickness(screenLeft, screenTop, 0, 0);
            this.ScreenMarginNonLeftBottom = new Thickness(0, screenTop, screenRight, 0);
        }

        public string ModelName { get; private set; }
        public BitmapImage BackgroundSource { get; private set; }
        public Size BackgroundSize { get; private set; }
        public Thickness ScreenMargin { get; private set; }
        public Size ScreenSize { get; private set; }
        public Thickness ScreenMarginNonRigthBottom { get; private set; }
        public Thickness ScreenMarginNonLeftBottom { get; private set; }
    }
}
