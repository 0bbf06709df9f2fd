using Elvidor.Business;

namespace Elvidor.GarbageClean.Internal
{
    /// <summary>
    /// 垃圾清理页面的数据模型（单例）。EntryType记录用户从哪里进入垃圾清理（弹窗要求扫描或清理时由主窗口设置），
    /// 页面据此决定是否自动开始扫描、扫描后是否自动清理。
    /// </summary>
    public class GarbageInfor : ModelBase
    {
        private static readonly GarbageInfor _uniqueInstance = new GarbageInfor();

        private EntryType _entryType = EntryType.Normal;

        // 首页显示的可清理内存（正在运行的程序）和可清理空间（大文件）
        private readonly BaseGarbageModel _listRunPrograms = new BaseGarbageModel(GarbageTypeEnum.RunningProgramInfo);
        private readonly BaseGarbageModel _listBigFiles = new BaseGarbageModel(GarbageTypeEnum.BigFileInfo);

        private GarbageInfor()
        {
        }

        public static GarbageInfor UniqueInstance
        {
            get { return _uniqueInstance; }
        }

        public BaseGarbageModel ListRunPrograms
        {
            get { return _listRunPrograms; }
        }

        public BaseGarbageModel ListBigFiles
        {
            get { return _listBigFiles; }
        }

        public EntryType EntryType
        {
            get { return _entryType; }
            set
            {
                if (_entryType != value)
                {
                    _entryType = value;
                    this.RaisePropertyChanged("EntryType");
                }
            }
        }
    }
}
