using System.Collections.Generic;
using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>One app of the app scan store (AppScanStore.proto): 1 Package, 2 name, 3 repeated Applist content.</summary>
    public sealed class AppCache : GeneratedMessage<AppCache, AppCache.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.String(1), MessageField.String(2), MessageField.Messages<Applist>(3),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public string Package { get { return Get<string>(0); } }

        public string Name { get { return Get<string>(1); } }

        public IList<Applist> ContentList { get { return GetList<Applist>(2); } }

        public sealed class Builder : GeneratedBuilder<AppCache, Builder>
        {
        }
    }
}
