/*
 * A BaseGarbageModel with an extra application list that the base collection handler does not
 * watch.
 */
using System.Collections.Generic;

namespace Elvidor.GarbageClean.Internal
{
    public class SubCacheInfo:BaseGarbageModel
    {
        public List<GarbageDetailInfor> ListApplication = new List<GarbageDetailInfor>();

        public SubCacheInfo(GarbageTypeEnum gte)
            : base(gte)
        {
        }
    }
}
