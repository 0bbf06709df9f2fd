namespace Elvidor.SystemUpdate
{
    using System.Collections.Generic;

    public class OtaModel
    {
        /// <summary>
        /// 更新包 大小
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// 新版本 Id
        /// </summary>
        public string NewVersion { get; set; }

        /// <summary>
        /// 描叙
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Patchs has no initializer, so it stays null until a caller assigns a list.
        /// </summary>
        public List<PatchModel> Patchs { get; set; }
    }
}
