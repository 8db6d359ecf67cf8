// Stand-in for AMP's plug-in SDK (namespace ModuleShared), written from this plug-in's calls only.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract bool HasFrontendContent { get; }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract void Init(out WebMethodsBase APIMethods);
    }

    public abstract class WebMethodsBase
    {
    }

    public class SettingStore
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string Description, string Format = null)
        {
        }
    }

    public enum ApplicationState
    {
        Stopped,
        Starting,
        Ready,
        Stopping,
        Updating,
        Crashed,
    }

    public class ApplicationStateChangeEventArgs : EventArgs
    {
        public ApplicationState NextState { get; init; }
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        void Start();
        void Stop();
        void Restart();
        RunningTask Update();
        Task WaitForStateAsync(params ApplicationState[] States);
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string Line);
    }

    public class UserEventArgs : EventArgs
    {
        public string User { get; init; }
    }

    public interface IHasSimpleUserList
    {
        IEnumerable<string> Users { get; }
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public interface ILogger
    {
        void Warning(string Message);
        void WriteException(Exception Ex);
    }

    public enum TaskState
    {
        Running,
        Complete,
        Halted,
    }

    public class RunningTask
    {
        private readonly TaskCompletionSource Done = new();
        private TaskState state;

        public RunningTask(object Owner)
        {
        }

        public bool Status { get; set; }
        public string Reason { get; set; }

        public TaskState State
        {
            get => state;
            set
            {
                state = value;
                if (value != TaskState.Running)
                    Done.TrySetResult();
            }
        }

        public Task WaitForCompletionAsync() => Done.Task;
    }

    public class ActionResult
    {
        public bool Status { get; init; }
        public string Reason { get; init; }

        public static ActionResult Success => new ActionResult { Status = true };

        public static ActionResult FailureReason(string Reason) => new ActionResult { Reason = Reason };
    }
}
