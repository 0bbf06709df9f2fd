/*
 * Computes how many points one scoring column deducts for the garbage found, never more than what
 * is left of its TotalScore after the deductions of its related columns. The constructor copies
 * the weights from a ws.ColumnScore and maps its Chinese type labels onto GarbageTypeEnum values.
 * RelatedColumnScore starts empty and is filled by the caller. Because GetReduceScore reads each
 * related column's ReduceScore, those columns must be scored first, and ClearScore resets the
 * result before a new pass.
 */
using System.Collections.Generic;

namespace Elvidor.GarbageClean.Internal
{
    public class ColumnScoreInfor
    {
        public GarbageTypeEnum GarbageTypeEnum { get; set; }

        public double TotalScore { get; set; }

        public double ReduceScorePerNumber { get; set; }

        /// <summary>
        /// Other columns whose current deductions are subtracted from this column's TotalScore; the
        /// constructor creates the list empty.
        /// </summary>
        public List<ColumnScoreInfor> RelatedColumnScore { get; set; } 

        /// <summary>
        /// 垃圾扣分
        /// </summary>
        private double _reduceScore = 0;

        private List<GarbageTypeEnum> _listRelatedGarbageType;


        public double ReduceScore
        {
            get { return _reduceScore; }
        }

        public List<GarbageTypeEnum> ListRelatedGarbageType
        {
            get { return _listRelatedGarbageType; }
        }

        public void ClearScore()
        {
            _reduceScore = 0;
        }

        public ColumnScoreInfor(ws.ColumnScore cs)
        {
            RelatedColumnScore = new List<ColumnScoreInfor>();
            GetRelatedGarbageColumnInfor(cs);
        }

        /// <summary>
        /// The system, application, virus and information-security types are charged per item; all
        /// other types are charged per megabyte. The result is then capped by the remaining budget.
        /// Example: TotalScore 20, related deductions 5, a byte-based type with
        /// ReduceScorePerNumber 0.2 and GarbageNumber 104857600 (100 MB) gives 20, capped to 15. A
        /// count type with 3 items at 2 each gives 6.
        /// </summary>
        public void GetReduceScore(double GarbageNumber)
        {
            double reduceScore = 0;
            double reducedScore = 0;
            double allReduced = 0;
            RelatedColumnScore.ForEach(m => allReduced += m.ReduceScore);
            reduceScore = 0;

            // The remaining budget never goes below zero, so if related columns already took more
            // than TotalScore, this column deducts 0.
            reducedScore = TotalScore - allReduced > 0 ? TotalScore - allReduced : 0;

            //首先确定垃圾字节数，是文件，还是个数
            if (GarbageTypeEnum == GarbageTypeEnum.ColorVersionInfo 
                || GarbageTypeEnum == GarbageTypeEnum.UpdatableInfo 
                || GarbageTypeEnum == GarbageTypeEnum.VirusInfo
                || GarbageTypeEnum == GarbageTypeEnum.BackUpInfo)
            {
                //瑕疵，升级，病毒，信息安全，按个数来统计
                reduceScore = GarbageNumber *  ReduceScorePerNumber;
            }
            else
            {
                //按字节来统计
                reduceScore = GarbageNumber*1.00/1024/1024*ReduceScorePerNumber;
            }
            _reduceScore = reduceScore > reducedScore ? reducedScore : reduceScore;

        }

        

        private void GetRelatedGarbageColumnInfor(ws.ColumnScore cs)
        {
            TotalScore = cs.TotalScore;
            ReduceScorePerNumber = cs.ReduceScorePerNumber;

            string garbageType = cs.GarbageTypeEnum;
            // A label not listed here leaves GarbageTypeEnum at its previous value, which for a
            // new instance is the enum's default.
            switch (garbageType)
            {
                case "缓存文件":
                    GarbageTypeEnum = GarbageTypeEnum.CacheFiles;
                    break;
                case "多余安装包、大文件":
                    GarbageTypeEnum = GarbageTypeEnum.BigFileInfo;
                    break;
                case "运行加速":
                    GarbageTypeEnum = GarbageTypeEnum.RunningProgramInfo;
                    break;
                case "信息安全":
                    GarbageTypeEnum = GarbageTypeEnum.BackUpInfo;
                    break;
                case "病毒":
                    GarbageTypeEnum = GarbageTypeEnum.VirusInfo;
                    break;
                case "应用":
                    GarbageTypeEnum = GarbageTypeEnum.UpdatableInfo;
                    break;
                case "系统":
                    GarbageTypeEnum = GarbageTypeEnum.ColorVersionInfo;
                    break;
            }
            _listRelatedGarbageType = new List<GarbageTypeEnum>();
            foreach (string garbageType2 in cs.RelatedGarbageTypeEnumList)
            {
                // Unknown related labels are skipped, so this list can be shorter than
                // RelatedGarbageTypeEnumList.
                switch (garbageType2)
                {
                    case "缓存文件":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.CacheFiles);
                        break;
                    case "多余安装包、大文件":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.BigFileInfo);
                        break;
                    case "运行加速":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.RunningProgramInfo);
                        break;
                    case "信息安全":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.BackUpInfo);
                        break;
                    case "病毒":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.VirusInfo);
                        break;
                    case "应用":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.UpdatableInfo);
                        break;
                    case "系统":
                        _listRelatedGarbageType.Add(GarbageTypeEnum.ColorVersionInfo);
                        break;
                }
            }
        }
    }
}
