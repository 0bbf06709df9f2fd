using System;

namespace Elvidor.Business
{
    /// <summary>
    /// 管理功能的数据模型基类
    /// 相当于现在版本的 各个Service类, 完成 管理页面的界面数据绑定
    /// </summary>
    public class ManagerModelBase : IDisposable
    {
        /// <summary>
        /// 构造函数及析构函数分别调用DisposeInternal函数，而DisposeInternal函数起作用后会将_disposed置为true，
        /// 防止函数被重复调用导致问题
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 析构函数，当调用析构函数时DisposeInternal函数的形参返回false
        /// </summary>
        ~ManagerModelBase()
        {
            // The finalizer takes the same path as Dispose. The disposing argument is not used, so
            // overrides also run on the finalizer thread.
            DisposeInternal(false);
        }

        /// <summary>
        /// 资源管理(释放对象)时调用；disposing中，存放客户代码是否需要调用装载器强制执行模块中包括的自动切换的回收终结代码；
        /// 清除变量，卸载事件处理及GC.SuppressFinalize()的执行(防止模块所有的对象被强制回收终结)
        /// </summary>
        protected void DisposeInternal(bool disposing)
        {
            // The one-shot guard means UnsetupEventHandler and FinalizeRelease run at most once,
            // whichever path comes first.
            if (!this._disposed)
            {
                UnsetupEventHandler();
                FinalizeRelease();
                this._disposed = true;
            }
        }

        /// <summary>
        /// 资源管理;释放对象
        /// </summary>
        public void Dispose()
        {
            DisposeInternal(true);
            // After explicit disposal the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 从界面事件中得到通知并响应
        /// </summary>
        public virtual void SetupEventHandler()
        {
        }

        /// <summary>
        /// DisposeInternal中用到的，卸载事件处理
        /// </summary>
        protected virtual void UnsetupEventHandler()
        {
        }

        /// <summary>
        /// DisposeInternal中用到的，清除变量
        /// </summary>
        protected virtual void FinalizeRelease()
        {
        }
    }
}
