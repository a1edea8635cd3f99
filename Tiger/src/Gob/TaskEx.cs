/*
 * Thin wrappers over Task.Run and Task.Delay, plus ShowResult, which writes a finished task's
 * outcome to Logger under a caller-chosen tag. A faulted task logs the innermost exception's type
 * and message.
 */
using System.Threading.Tasks;
using Gob.Logging;

namespace Gob
{
    /// <summary>
    /// Task 的快捷方法
    /// </summary>
    public static class TaskEx
    {
        public static Task Run(System.Action action)
            => Task.Run(action);

        public static Task Delay(int milliseconds)
            => Task.Delay(milliseconds);

        /// <summary> 记录任务的结束状态（异常或取消） </summary>
        public static void ShowResult(this Task task, string tag)
        {
            // Only the status flags are read, so this belongs in a continuation or after a wait.
            // Any other state falls to the final branch.
            if (task.IsFaulted)
            {
                var bex = task.Exception.GetBaseException();
                Logger.Warning(tag, bex.GetType(), bex.Message);
            }
            else if (task.IsCanceled)
            {
                Logger.Warning(tag, "canceled");
            }
            else
            {
                // Success is logged at Verbose, which the default Information level filters out,
                // while failures and cancellations show up as warnings.
                Logger.Verbose(tag, "completed");
            }
        }
    }
}
