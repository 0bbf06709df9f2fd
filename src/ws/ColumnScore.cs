using System.Collections.Generic;
using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 体检栏目的扣分规则：1 栏目名(GarbageTypeEnum), 2 double 总分, 3 double 每单位扣分,
    /// 4 repeated 相关栏目名(与本栏目共用总分)。
    /// </summary>
    public sealed class ColumnScore : GeneratedMessage<ColumnScore, ColumnScore.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.String(1), MessageField.Double(2), MessageField.Double(3), MessageField.Strings(4),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public string GarbageTypeEnum { get { return Get<string>(0); } }

        public double TotalScore { get { return Get<double>(1); } }

        public double ReduceScorePerNumber { get { return Get<double>(2); } }

        public IList<string> RelatedGarbageTypeEnumList { get { return GetList<string>(3); } }

        public sealed class Builder : GeneratedBuilder<ColumnScore, Builder>
        {
        }
    }
}
