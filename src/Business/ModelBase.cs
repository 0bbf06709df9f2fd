using System;
using System.ComponentModel;

namespace Elvidor.Business
{
    /// <summary>
    /// 界面绑定用的数据模型基类: 属性变更通知, 释放时取消对其他模块事件的订阅
    /// </summary>
    public class ModelBase : INotifyPropertyChanged, IDisposable, ICancelableObserver
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 派生类在此释放自己的资源; 默认只取消订阅
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancelSubscribes();
            }
        }

        /// <summary>
        /// 取消对其他模块事件的订阅
        /// </summary>
        public virtual void CancelSubscribes()
        {
        }
    }
}
