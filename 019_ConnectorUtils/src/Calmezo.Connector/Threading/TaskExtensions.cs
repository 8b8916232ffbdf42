/*
 * Classifies a Task as still pending or finished by its status, and treats a null task as
 * finished.
 */
using System.Threading.Tasks;

namespace Calmezo.Connector.Threading
{
    public static class TaskExtensions
    {
        /// <summary>
        /// True for Created, WaitingForActivation, WaitingToRun, Running and
        /// WaitingForChildrenToComplete; RanToCompletion, Faulted, Canceled and null give false.
        /// </summary>
        public static bool IsNotEnded(this Task self)
        {
            if (Check.IsNull(self))
            {
                return false;
            }

            switch (self.Status)
            {
                case TaskStatus.Created:
                case TaskStatus.Running:
                case TaskStatus.WaitingForActivation:
                case TaskStatus.WaitingForChildrenToComplete:
                case TaskStatus.WaitingToRun:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// As a result, IsEnded(null) returns true.
        /// </summary>
        public static bool IsEnded(this Task task)
        {
            return !task.IsNotEnded();
        }
    }
}
