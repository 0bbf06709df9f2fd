/*
 * Holds a named group of detail items of one garbage type. GroupGarbageVolume totals the group
 * from its items on every read, summing Number for size-based types and counting items for
 * count-based ones. IsHaveSelectedFile and DetailInfoCount are also computed on read. Their
 * notifications are raised only through RaiseIsHaveSelectedFileProperty, which the owning
 * BaseGarbageModel calls on list and check-state changes.
 */
using System.Linq;
using System.Collections.ObjectModel;
using Elvidor.Business;

namespace Elvidor.GarbageClean.Internal
{
    public class GarbageGroupInfor : ModelBase
    {
        private GarbageState _globalGarbageState = GarbageState.NotStartCheck;


        /// <summary>
        /// Set by the owning model's GlobalGarbageState setter, which pushes the same value to each
        /// group.
        /// </summary>
        public GarbageState GlobalGarbageState
        {
            get { return _globalGarbageState; }
            set
            {
                _globalGarbageState = value;
                RaisePropertyChanged("GlobalGarbageState");
            }
        }

        private string _caption = string.Empty;
        public string Caption
        {
            get { return _caption; }
            set
            {
                _caption = value;
                RaisePropertyChanged("Caption");
            }
        }



        private GarbageTypeEnum _garbageTypeEnum = GarbageTypeEnum.CacheFiles;
        public GarbageTypeEnum GarbageTypeEnum
        {
            get { return _garbageTypeEnum; }
            set
            {
                _garbageTypeEnum = value;
                RaisePropertyChanged("GarbageTypeEnum");
            }
        }

        private ObservableCollection<GarbageDetailInfor> _listDetailInfor = new ObservableCollection<GarbageDetailInfor>();

        public ObservableCollection<GarbageDetailInfor> ListDetailInfor
        {
            get { return _listDetailInfor; }
            // The owning model subscribes to the list present when it is built, so a list assigned
            // here is not watched by it.
            set { _listDetailInfor = value; RaisePropertyChanged("ListDetailInfor"); }
        }

        /// <summary>
        /// 当前组中垃圾总量 
        /// </summary>
        public double GroupGarbageVolume
        {
            get
            {
                // Items count regardless of IsChecked. Cache, temporary, uninstall-remnant and
                // running-program groups add each Number, so items of 10, 20 and 5 give 35.
                double volume = 0;

                switch (_garbageTypeEnum)
                {
                    case GarbageTypeEnum.CacheFiles:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += gdi.Number;
                        });
                        break;
                    case GarbageTypeEnum.TemporaryFiles:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += gdi.Number;
                        });
                        break;
                    case GarbageTypeEnum.UninstallRemainFiles:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += gdi.Number;
                        });
                        break;
                    case GarbageTypeEnum.RunningProgramInfo:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += gdi.Number;
                        });
                        break;
                    // Update, virus, color-version and backup groups count items instead, so three
                    // items give 3.
                    case GarbageTypeEnum.UpdatableInfo:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += 1;
                        });
                        break;
                    case GarbageTypeEnum.VirusInfo:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += 1;
                        });
                        break;
                    case GarbageTypeEnum.ColorVersionInfo:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += 1;
                        });
                        break;
                    case GarbageTypeEnum.BackUpInfo:
                        ListDetailInfor.ToList().ForEach(gdi =>
                        {
                            volume += 1;
                        });
                        break;
                    // Every other type, such as BigFileInfo or AutorunAppInfo, reports 0.
                    default:
                        break;
                }
                return volume;
            }
        }

        /// <summary>
        /// Refreshes the two computed properties below, which have no stored field to notify from.
        /// </summary>
        public void RaiseIsHaveSelectedFileProperty()
        {
            RaisePropertyChanged("IsHaveSelectedFile");
            RaisePropertyChanged("DetailInfoCount");
        }

        public bool IsHaveSelectedFile
        {
            get
            {
                // True when at least one item is checked; an empty group gives false.
                return ListDetailInfor.ToList().Exists(gid => gid.IsChecked == true);
            }
        }

        public int DetailInfoCount
        {
            get
            {
                // Counts every item, checked or not.
                return ListDetailInfor.Count;
            }
        }

        public GarbageGroupInfor(GarbageTypeEnum gte, string caption = "")
        {
            // Both go through the setters, so each raises a notification.
            GarbageTypeEnum = gte;
            Caption = caption;
        }

    }
}
