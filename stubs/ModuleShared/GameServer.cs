// Stand-in for the game server that AMP wraps: writes each state change, console line and user joining or leaving as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ModuleShared
{
    public class GameServer : IApplicationWrapper, IHasWriteableConsole, IHasSimpleUserList
    {
        private readonly TextWriter Output;
        private readonly List<string> users = new();
        private ApplicationState state;

        public GameServer(TextWriter Output)
        {
            this.Output = TextWriter.Synchronized(Output);
        }

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        public event EventHandler<UserEventArgs> UserLeaves;

        public IEnumerable<string> Users => users;

        public ApplicationState State
        {
            get => state;
            private set
            {
                state = value;
                Output.WriteLine($"state {value}");
                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs { NextState = value });
            }
        }

        public void Start()
        {
            State = ApplicationState.Starting;
            State = ApplicationState.Ready;
        }

        public void Stop()
        {
            State = ApplicationState.Stopping;
            State = ApplicationState.Stopped;
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public RunningTask Update()
        {
            State = ApplicationState.Updating;
            State = ApplicationState.Stopped;
            return new RunningTask(this) { State = TaskState.Complete };
        }

        public async Task WaitForStateAsync(params ApplicationState[] States)
        {
            while (!States.Contains(State))
                await Task.Delay(10);
        }

        public void WriteLine(string Line) => Output.WriteLine($"console {Line}");

        public void Join(string Name)
        {
            users.Add(Name);
            Output.WriteLine($"join {Name}");
        }

        public void Leave(string Name)
        {
            users.Remove(Name);
            Output.WriteLine($"leave {Name}");
            UserLeaves?.Invoke(this, new UserEventArgs { User = Name });
        }
    }
}
