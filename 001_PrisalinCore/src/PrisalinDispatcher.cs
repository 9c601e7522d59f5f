/*
 * Routes work onto the UI thread using a check delegate and a post delegate that the host supplies
 * through Configure.
 */
using System;

namespace Prisalin.Core
{
    /// <summary>
    /// UI 线程调度：由宿主注入判断与投递方式，未配置时直接同步执行
    /// </summary>
    public static class PrisalinDispatcher
    {
        private static Func<bool>? _isOnUi;
        private static Action<Action>? _post;

        public static void Configure(Func<bool> isOnUi, Action<Action> post)
        {
            _isOnUi = isOnUi;
            _post = post;
        }

        /// <summary>
        /// Without Configure, IsOnUi reports true and Post runs the action synchronously on the
        /// calling thread.
        /// </summary>
        public static bool IsOnUi => _isOnUi?.Invoke() ?? true;

        public static void Post(Action action)
        {
            if (_post != null)
            {
                _post(action);
                return;
            }
            action();
        }
    }
}
