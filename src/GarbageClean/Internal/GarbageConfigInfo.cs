/*
 * Holds popup and update settings with fixed defaults: spacing 40, a day threshold of 3, the
 * RightTop position, auto update off, and 3 for the next scan popup.
 */
namespace Elvidor.GarbageClean.Internal
{
    public class GarbageConfigInfo
    {
        private int _popupSpace = 40;

        /// <summary>
        /// Every setter stores the value as given, with no range check and no change notification.
        /// </summary>
        public int PopupSpace
        {
            get { return _popupSpace; }
            set { _popupSpace = value; }
        }

        private int _popupDaysThreshHold = 3;

        public int PopupDaysThreshHold
        {
            get { return _popupDaysThreshHold; }
            set { _popupDaysThreshHold = value; }
        }

        private PopupPosistionType _popupPosition = PopupPosistionType.RightTop;

        public PopupPosistionType PopupPosition
        {
            get { return _popupPosition; }
            set { _popupPosition = value; }
        }

        private bool _isAutoUpdate = false;

        public bool IsAutoUpdate
        {
            get { return _isAutoUpdate; }
            set { _isAutoUpdate = value; }
        }

        private int _scanPopupDaysNext = 3;

        public int ScanPopupDaysNext
        {
            get { return _scanPopupDaysNext; }
            set { _scanPopupDaysNext = value; }
        }
    }
}
