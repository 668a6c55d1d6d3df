// Stand-in for Visual Studio: the task status center (Microsoft.VisualStudio.TaskStatusCenter).
// Implemented in StandIn/Services.cs; the host records each task's progress.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.TaskStatusCenter
{
    /// <summary>
    /// Task status center shapes: PreRegister gives a handler that takes the task, its progress and
    /// user cancellation.
    /// </summary>
    public interface SVsTaskStatusCenterService { }

    public enum CompletionActions
    {
        None = 0,
        RetainOnRanToCompletion = 1,
        RetainOnFaulted = 2,
        RetainAndNotifyOnRanToCompletion = 5,
        RetainAndNotifyOnFaulted = 10
    }

    public struct TaskHandlerOptions
    {
        public string Title;
        public CompletionActions ActionsAfterCompletion;
    }

    public struct TaskProgressData
    {
        public string ProgressText;
        public bool CanBeCanceled;
        public int? PercentComplete;
    }

    public interface ITaskHandler
    {
        IProgress<TaskProgressData> Progress { get; }
        CancellationToken UserCancellation { get; }
        void RegisterTask(Task task);
    }

    public interface IVsTaskStatusCenterService
    {
        ITaskHandler PreRegister(TaskHandlerOptions options, TaskProgressData data);
    }
}
