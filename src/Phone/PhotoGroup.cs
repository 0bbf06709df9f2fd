/*
 * Holds a named group of photos in PhotosPerRow, with a check state, layout positions and a
 * visibility flag. Only IsChecked raises PropertyChanged, so changes to the other properties are
 * not pushed to bindings.
 */
using System;
using System.Collections.ObjectModel;

namespace Elvidor.Phone
{
    public class PhotoGroup : BasePhoneFile
    {
        private bool _isChecked;
        private System.Drawing.Point _startPosition = new System.Drawing.Point(0, 0);
        private string _name = string.Empty;
        private double _heightPosition;
        public bool IsChecked
        {
            get { return _isChecked; }
            set 
            {
                _isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
        /// <summary>
        /// 记录当前的图片在界面上的起始位置的信息
        /// </summary>
        public System.Drawing.Point StartPosition
        {
            get { return _startPosition; }
            set { _startPosition = value; }
        }
        /// <summary>
        /// 记录当前图片Y坐标的位置
        /// </summary>
        public double HeightPosition
        {
            get { return _heightPosition; }
            set { _heightPosition = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private bool _isShow;

        public bool IsShow
        {
            get { return _isShow; }
            set { _isShow = value; }
        }

        /// <summary>
        /// GroupName starts as an empty string, not null, and is separate from Name.
        /// </summary>
        private string _groupName=string.Empty;

        /// <summary>
        /// 分组名称
        /// </summary>
        public string GroupName
        {
            get { return _groupName; }
            set { _groupName = value; }
        }

        private ObservableCollection<Photo> _photosPerRow;

        /// <summary>
        /// 每一行的数据
        /// </summary>
        public ObservableCollection<Photo> PhotosPerRow
        {
            get { return _photosPerRow; }
            set { _photosPerRow = value; }
        }
       
        /// <summary>
        /// The constructor argument goes to Name only; GroupName stays empty until set, and
        /// PhotosPerRow starts as an empty collection.
        /// </summary>
        public PhotoGroup(string name)
        {
            _name = name;
            PhotosPerRow = new ObservableCollection<Photo>();
        }

        private static Random r = new Random();
    }
}
