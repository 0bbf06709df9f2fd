/*
 * Models one entry of a menu list, choosing a white or green icon from ResourceConsts by the
 * entry's name and selection state. Changing Selected notifies bindings, so a bound view swaps the
 * icon.
 */
using System.Windows.Media.Imaging;

namespace Elvidor.ViewModel
{
    public class MoreSettingItem : Elvidor.Business.ModelBase
    {
        public MoreSettingItem(string itemName)
        {
            this.ItemName = itemName;
        }

       
        /// <summary>
        /// Plain auto-property with no change notification, so renaming after binding does not
        /// refresh TypeImage.
        /// </summary>
        public string ItemName { get; set; }

       /// <summary>
       /// Computed on every read, never stored; any name other than the two matched strings,
       /// including null, falls through to the About icons.
       /// </summary>
       public BitmapImage TypeImage
        {
            get
            {
                if (this.ItemName == "意见反馈")
                {
                    if (this.Selected)
                    {
                        return ResourceConsts.FeedbackItemWhiteIcon ;
                    }
                    else
                    {
                        return ResourceConsts.FeedbackItemGreenIcon;
                    }
                }
                else if (this.ItemName == "设置")
                {
                    if (this.Selected)
                    {
                        return ResourceConsts.SettingItemWhiteIcon;
                    }
                    else
                    {
                        return ResourceConsts.SettingItemGreenIcon;
                    }
                }
                else
                {
                    if (this.Selected)
                    {
                        return ResourceConsts.AboutItemWhiteIcon;
                    }
                    else
                    {
                        return ResourceConsts.AboutItemGreenIcon;
                    }
                }
            }
        }

        private bool _isSelected;
        public bool Selected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Assigning the current value raises no notifications.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // TypeImage has no setter and depends on Selected, so it is announced here for
                    // bound views to re-read it.
                    this.RaisePropertyChanged("TypeImage");
                    this.RaisePropertyChanged("Selected");
                }
               
            }
        }

    }
}
