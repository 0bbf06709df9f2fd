using System;

namespace Elvidor.Phone
{
    public class PhotoEventArgs : EventArgs
    {
        // 导入失败时photo为null（导入界面按事件个数统计进度）
        public PhotoEventArgs(Photo photo)
        {
            this.Photo = photo;
        }

        public Photo Photo { get; private set; }
    }
}
