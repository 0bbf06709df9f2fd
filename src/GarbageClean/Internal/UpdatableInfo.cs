/*
 * Models software updates on top of BaseGarbageModel. Its derived properties read the first group
 * of type UpdatableInfo and split that group's items into ColorVersionInfo items and all others.
 */
using System;
using System.Linq;
using System.Windows;
namespace Elvidor.GarbageClean.Internal
{
    public class UpdatableInfo : BaseGarbageModel
    {
        public override bool IsHaveSystemUpdateInfo
        {
            get
            {
                // First() throws when no UpdatableInfo group exists, and the base constructor
                // creates one only when built with that type. True when any item is typed
                // ColorVersionInfo.
                if (ListGroupInfor.Where(ggi => ggi.GarbageTypeEnum == GarbageTypeEnum.UpdatableInfo).First().ListDetailInfor.Where(gdi => gdi.GarbageTypeEnum == GarbageTypeEnum.ColorVersionInfo).Count() > 0)
                    return true;
                else
                    return false;
            }
        }

        public bool IsHaveUpdateGarbage
        {
            get
            {
                // True when any item in that group has a type other than ColorVersionInfo.
                if (ListGroupInfor.Where(ggi => ggi.GarbageTypeEnum == GarbageTypeEnum.UpdatableInfo).First().ListDetailInfor.Where(gdi => gdi.GarbageTypeEnum != GarbageTypeEnum.ColorVersionInfo).Count() > 0)
                    return true;
                else
                    return false;
            }
        }

        public override double TotolGarbageVolume
        {
            get
            {
                // Counts every item, color-version ones included: two app updates and one color
                // version give 3, while TotalUpdateSoftware gives 2.
                return ListGroupInfor.Where(ggi => ggi.GarbageTypeEnum == GarbageTypeEnum.UpdatableInfo).First().ListDetailInfor.Count();

            }
            set
            {
                // Stores and notifies only, without the base setter's home-page calls; the getter
                // above reads the list instead of this field.
                _totolGarbageVolume = value;
                RaisePropertyChanged("TotolGarbageVolume");
            }
        }

        public double TotalUpdateSoftware
        {
            // Refreshed when the list changes because the base collection handler raises this
            // name.
            get { return ListGroupInfor.Where(ggi => ggi.GarbageTypeEnum == GarbageTypeEnum.UpdatableInfo).First().ListDetailInfor.Where(gdi => gdi.GarbageTypeEnum != GarbageTypeEnum.ColorVersionInfo).Count(); }
        }

        private string _oldVersion = string.Empty;
        public string OldVersion
        {
            get { return _oldVersion; }
            set
            {
                _oldVersion = value;
                RaisePropertyChanged("OldVersion");
            }
        }

        private string _newVersion = string.Empty;
        public string NewVersion
        {
            get { return _newVersion; }
            set
            {
                _newVersion = value;
                RaisePropertyChanged("NewVersion");
            }
        }


        private string _currentColorVersion = string.Empty;
        public string CurrentColorVersion
        {
            get { return _currentColorVersion; }
            set
            {
                _currentColorVersion = value;
                RaisePropertyChanged("CurrentColorVersion");
            }
        }


        private string _newColorVersion = string.Empty;
        public string NewColorVersion
        {
            get { return _newColorVersion; }
            set
            {
                _newColorVersion = value;
                RaisePropertyChanged("NewColorVersion");
            }
        }

        /// <summary>
        /// Separate from the group lists and not watched by the collection handler.
        /// </summary>
        public System.Collections.Generic.List<Phone.InstalledApplication> ListApplication = new System.Collections.Generic.List<Phone.InstalledApplication>();


        public int UpdateTaskAnimationWindowLeft
        {
            get
            {
                // Needs Application.Current and its MainWindow; Convert.ToInt32 rounds to the
                // nearest integer, so a Left of 100.6 gives 528.
                return Convert.ToInt32(System.Windows.Application.Current.MainWindow.Left + 427);
            }
        }

        public int UpdateTaskAnimationWindowTop
        {
            get;set;
        }


        public UpdatableInfo(GarbageTypeEnum gte)
            : base(gte)
        { }
        
    }
}
