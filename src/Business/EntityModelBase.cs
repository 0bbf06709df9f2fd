using System;
using System.ComponentModel;

namespace Elvidor.Business
{
    /// <summary>
    /// 实体(任务、文件、联系人等)的数据模型基类: 属性变更通知, 事件处理的装载与卸载
    /// </summary>
    public class EntityModelBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// DisposeInternal 起作用后置为 true, 防止重复释放
        /// </summary>
        private bool _disposed;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// 卸载事件处理; disposing 为 false 时由派生类的析构函数调用
        /// </summary>
        protected void DisposeInternal(bool disposing)
        {
            if (!this._disposed)
            {
                UnsetupEventHandler();
                this._disposed = true;
            }
        }

        public void Dispose()
        {
            DisposeInternal(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 订阅其他模块的事件
        /// </summary>
        public virtual void SetupEventHandler()
        {
        }

        /// <summary>
        /// DisposeInternal 中调用, 卸载事件处理
        /// </summary>
        protected virtual void UnsetupEventHandler()
        {
        }
    }
}
