namespace Elvidor
{
    /// <summary>
    /// 实现单件的模板
    /// </summary>
    /// <typeparam name="T">单件类型</typeparam>
    public class Singleton<T> where T : class, new()
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        private Singleton()
        {
        }

        /// <summary>
        /// T的单件实例
        /// </summary>
        public static T UniqueInstance
        {
            // The static initializer creates one instance per closed type T, and the runtime runs
            // it once, so no lock is needed.
            get
            {
                return t_instance;
            }
        }

        /// <summary>
        /// 静态字段用于保持实例
        /// </summary>
        private static readonly T t_instance = new T();
    }
}
