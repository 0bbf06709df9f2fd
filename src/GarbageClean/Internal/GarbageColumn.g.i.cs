#pragma warning disable 1591

namespace Elvidor.GarbageClean.Internal {
    
    
    /// <summary>
    /// GarbageColumn
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public class GarbageColumn : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        public static readonly System.Windows.DependencyProperty CaptionProperty = System.Windows.DependencyProperty.Register(
                "Caption", typeof(string), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnCaptionChanged)));
        
        
        public static readonly System.Windows.DependencyProperty DescriptionProperty = System.Windows.DependencyProperty.Register(
                "Description", typeof(string), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnDescriptionChanged)));
        
        
        public static readonly System.Windows.DependencyProperty ConnectImageSourceProperty = System.Windows.DependencyProperty.Register(
                "ConnectImageSource", typeof(System.Windows.Media.ImageSource), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnConnectImageSourceChanged)));
        
        
        public static readonly System.Windows.DependencyProperty DisConnectImageSourceProperty = System.Windows.DependencyProperty.Register(
                "DisConnectImageSource", typeof(System.Windows.Media.ImageSource), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnDisConnectImageSourceChanged)));
        
        
        public static readonly System.Windows.DependencyProperty HealthyImageSourceProperty = System.Windows.DependencyProperty.Register(
                "HealthyImageImageSource", typeof(System.Windows.Media.ImageSource), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnHealthyImageImageSourceChanged)));
        
        
        public static readonly System.Windows.DependencyProperty UnHealthyImageSourceProperty = System.Windows.DependencyProperty.Register(
                "UnHealthyImageImageSource", typeof(System.Windows.Media.ImageSource), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnUnHealthyImageImageSourceChanged)));
        
        
        public static readonly System.Windows.DependencyProperty ImageSourceProperty = System.Windows.DependencyProperty.Register(
                "ImageSource", typeof(System.Windows.Media.ImageSource), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnImageSourcehanged)));
        
        
        public static readonly System.Windows.DependencyProperty GifProperty = System.Windows.DependencyProperty.Register(
                "Gif", typeof(string), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, new System.Windows.PropertyChangedCallback(OnGifChanged)));
        
        
        public static readonly System.Windows.DependencyProperty IsConnectedProperty = System.Windows.DependencyProperty.Register(
                "IsConnected", typeof(string), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.None, new System.Windows.PropertyChangedCallback(OnIsConnectedIsConnectedChanged)));
        
        
        public static readonly System.Windows.DependencyProperty IsHealthyProperty = System.Windows.DependencyProperty.Register(
                "IsHealthy", typeof(string), typeof(Elvidor.GarbageClean.Internal.GarbageColumn), new System.Windows.FrameworkPropertyMetadata("False", System.Windows.FrameworkPropertyMetadataOptions.None, new System.Windows.PropertyChangedCallback(OnIsHealthyChanged)));
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.Image imgIcon;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal Elvidor.Controls.GIFControl GifCtrl;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.TextBlock tbCaption;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.TextBlock tbDesc;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spCache;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spNoCacheFiles;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spRunningProgram;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spNoRunningProgram;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spApkOrLargeFile;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spNoApkOrLargeFile;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spUpdateInfo;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spNoUpdateInfo;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spVirusInfo;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spNoVirusInfo;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spBackupInfo;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        internal System.Windows.Controls.StackPanel spNoBackupInfo;
        
        private bool _contentLoaded;
        
        public GarbageColumn() {
            InitializeComponent();
        }
        
        public string Caption {
            get {
                return (string)this.GetValue(CaptionProperty);
            }
            set {
                this.SetCurrentValue(CaptionProperty, value);
                tbCaption.Text = value;
            }
        }
        
        private static void OnCaptionChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.Caption = args.NewValue as string;
        }
        
        public string Description {
            get {
                return (string)this.GetValue(DescriptionProperty);
            }
            set {
                this.SetCurrentValue(DescriptionProperty, value);
                tbDesc.Text = value;
            }
        }
        
        private static void OnDescriptionChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.Description = args.NewValue as string;
        }
        
        public System.Windows.Media.ImageSource ConnectImageSource {
            get {
                return (System.Windows.Media.ImageSource)this.GetValue(ConnectImageSourceProperty);
            }
            set {
                this.SetCurrentValue(ConnectImageSourceProperty, value);
            }
        }
        
        private static void OnConnectImageSourceChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.ConnectImageSource = args.NewValue as System.Windows.Media.ImageSource;
        }
        
        public System.Windows.Media.ImageSource DisConnectImageSource {
            get {
                return (System.Windows.Media.ImageSource)this.GetValue(DisConnectImageSourceProperty);
            }
            set {
                this.SetCurrentValue(DisConnectImageSourceProperty, value);
            }
        }
        
        private static void OnDisConnectImageSourceChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.DisConnectImageSource = args.NewValue as System.Windows.Media.ImageSource;
        }
        
        public System.Windows.Media.ImageSource HealthyImageImageSource {
            get {
                return (System.Windows.Media.ImageSource)this.GetValue(HealthyImageSourceProperty);
            }
            set {
                this.SetCurrentValue(HealthyImageSourceProperty, value);
            }
        }
        
        private static void OnHealthyImageImageSourceChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.HealthyImageImageSource = args.NewValue as System.Windows.Media.ImageSource;
        }
        
        public System.Windows.Media.ImageSource UnHealthyImageImageSource {
            get {
                return (System.Windows.Media.ImageSource)this.GetValue(UnHealthyImageSourceProperty);
            }
            set {
                this.SetCurrentValue(UnHealthyImageSourceProperty, value);
            }
        }
        
        private static void OnUnHealthyImageImageSourceChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.UnHealthyImageImageSource = args.NewValue as System.Windows.Media.ImageSource;
        }
        
        public System.Windows.Media.ImageSource ImageSource {
            get {
                return (System.Windows.Media.ImageSource)this.GetValue(ImageSourceProperty);
            }
            set {
                this.SetCurrentValue(ImageSourceProperty, value);
                imgIcon.Source = ImageSource;
            }
        }
        
        private static void OnImageSourcehanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            column.ImageSource = args.NewValue as System.Windows.Media.ImageSource;
        }
        
        public string Gif {
            get {
                return (string)this.GetValue(GifProperty);
            }
            set {
                this.SetCurrentValue(GifProperty, value);
                GifCtrl.Gif = value;
            }
        }
        
        private static void OnGifChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            if (args.NewValue != null) {
                column.Gif = args.NewValue.ToString();
            }
        }
        
        public string IsConnected {
            get {
                return (string)this.GetValue(IsConnectedProperty);
            }
            set {
                this.SetCurrentValue(IsConnectedProperty, value);
            }
        }
        
        private static void OnIsConnectedIsConnectedChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            if (args.NewValue != null) {
                column.IsConnected = args.NewValue.ToString();
            }
        }
        
        public string IsHealthy {
            get {
                return (string)this.GetValue(IsHealthyProperty);
            }
            set {
                this.SetCurrentValue(IsHealthyProperty, value);
            }
        }
        
        private static void OnIsHealthyChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs args) {
            GarbageColumn column = obj as GarbageColumn;
            if (args.NewValue != null) {
                column.IsHealthy = args.NewValue.ToString();
            }
        }
        
        private void btn_ViewBackup_Click(object sender, System.Windows.RoutedEventArgs e) {
            Elvidor.Phone.PhoneModuleInterface.SecurityCheckModel.OpenBackupFileDir();
        }
        
        private void FourImageButton_Click(object sender, System.Windows.RoutedEventArgs e) {
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/MisaVan;component/garbageclean/internal/garbagecolumn.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\garbageClean\internal\GarbageColumn.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.imgIcon = ((System.Windows.Controls.Image)(target));
            return;
            case 2:
            this.GifCtrl = ((Elvidor.Controls.GIFControl)(target));
            return;
            case 3:
            this.tbCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 4:
            this.tbDesc = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 5:
            this.spCache = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 6:
            this.spNoCacheFiles = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 7:
            this.spRunningProgram = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 8:
            this.spNoRunningProgram = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 9:
            this.spApkOrLargeFile = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 10:
            this.spNoApkOrLargeFile = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 11:
            this.spUpdateInfo = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 12:
            this.spNoUpdateInfo = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 13:
            this.spVirusInfo = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 14:
            this.spNoVirusInfo = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 15:
            this.spBackupInfo = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 16:
            this.spNoBackupInfo = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 17:
            
            #line 1425 "..\..\..\garbageClean\internal\GarbageColumn.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.btn_ViewBackup_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
