/*
 * xUnit tests run PluginMain's scheduled tasks against the GameServer stub, whose every state
 * change, console line, join and leave lands in a StringWriter. Each test builds a fresh server
 * and plugin with a null logger and runs Init first. The tests compare the text the plugin caused
 * with an expected log. Take returns that text and clears it, so an assertion sees only what
 * happened since the previous Take. Other checks bypass the log: a task's returned state, a Task's
 * timing, or a UDP packet caught on loopback.
 */
using CommonCorePlugin;
using ModuleShared;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static CommonCorePlugin.PluginMain;

namespace CommonCorePlugin.Tests
{
    public class PluginMainTests
    {
        /// <summary>
        /// This is what one update writes: the plugin's stop, then the stub's Update going Updating
        /// to Stopped. It is expected whether the server was running or not, so only the restart
        /// after it depends on the earlier state.
        /// </summary>
        private const string Update = "state Stopping|state Stopped|state Updating|state Stopped|";
        private readonly StringWriter Output = new();
        private readonly GameServer App;
        private readonly PluginMain Plugin;

        public PluginMainTests()
        {
            App = new GameServer(Output);
            Plugin = new PluginMain(App, null);
            Plugin.Init(out var api);
            Assert.IsType<WebMethods>(api);
        }

        private string Take()
        {
            // Joining lines with '|' keeps expectations platform-independent, for example "state
            // Starting\nstate Ready\n" becomes "state Starting|state Ready|".
            var text = Output.ToString().Replace(Environment.NewLine, "|");
            Output.GetStringBuilder().Clear();
            return text;
        }

        [Fact]
        public async Task UpdateAndRestartRestoresWhetherItWasRunning()
        {
            App.Start();
            // This discards the start lines, so the assertion sees only the plugin's output.
            Take();
            await Plugin.UpdateAndRestart();
            Assert.Equal(Update + "state Starting|state Ready|", Take());
            App.Stop();
            Take();
            await Plugin.UpdateAndRestart();
            Assert.Equal(Update, Take());
        }

        [Theory]
        [InlineData(true, "state Stopping|state Stopped|state Starting|state Ready|")]
        [InlineData(false, "state Stopping|state Stopped|")]
        public void IfEmptyTasksLeaveAnOccupiedServerAlone(bool restart, string whenEmpty)
        {
            // Both tasks share one check: with a user present they write nothing, and once the
            // server is empty they stop it, or stop and start it again.
            Action task = restart ? Plugin.RestartIfEmpty : Plugin.StopIfEmpty;
            App.Start();
            App.Join("alice");
            Take();
            task();
            Assert.Equal("", Take());
            App.Leave("alice");
            Take();
            task();
            Assert.Equal(whenEmpty, Take());
        }

        [Fact]
        public async Task ScheduleEmptyUpdateWaitsForTheLastUserAndAStopCancelsIt()
        {
            App.Start();
            App.Join("alice");
            App.Join("bob");
            Take();
            // The task only registers interest and returns at once. The update then runs when the
            // last user leaves and must already be logged when Leave("bob") returns, while alice
            // leaving first changes nothing.
            await Plugin.ScheduleEmptyUpdate();
            App.Leave("alice");
            Assert.Equal("leave alice|", Take());
            App.Leave("bob");
            Assert.Equal("leave bob|" + Update + "state Starting|state Ready|", Take());
            App.Join("alice");
            await Plugin.ScheduleEmptyUpdate();
            // After a stop, the last user leaving writes only the leave, so the pending update is
            // dropped.
            App.Stop();
            Take();
            App.Leave("alice");
            Assert.Equal("leave alice|", Take());
            // This server has no user list and throws from every member but State, so the await
            // passes only if no exception escapes.
            await new PluginMain(new ServerWithoutUsers(), null).ScheduleEmptyUpdate();
        }

        private class ServerWithoutUsers : IApplicationWrapper
        {
            public ApplicationState State => ApplicationState.Ready;
            public event EventHandler<ApplicationStateChangeEventArgs> StateChanged { add { } remove { } }
            public void Start() => throw new NotSupportedException();
            public void Stop() => throw new NotSupportedException();
            public void Restart() => throw new NotSupportedException();
            public RunningTask Update() => throw new NotSupportedException();
            public Task WaitForStateAsync(params ApplicationState[] States) => throw new NotSupportedException();
        }

        [Theory]
        [InlineData("abc", IfOperators.Equals, "abc", "abd")]
        [InlineData("abc", IfOperators.NotEquals, "abd", "abc")]
        [InlineData("abc", IfOperators.Contains, "b", "d")]
        [InlineData("abc", IfOperators.DoesNotContain, "d", "b")]
        [InlineData("1.5", IfOperators.GreaterThan, "1.25", "1.5")]
        [InlineData("1.5", IfOperators.LessThan, "2", "1.25")]
        [InlineData("1.5", IfOperators.GreaterThanOrEqual, "1.5", "2")]
        [InlineData("1.5", IfOperators.LessThanOrEqual, "1.5", "1.25")]
        [InlineData("abc", IfOperators.RegexMatch, "^a.c$", "^b")]
        public void IfConditionCompletesWhenMetAndHaltsWhenNot(string value, IfOperators operation, string met, string notMet)
        {
            // German uses a comma as decimal separator. Under culture-sensitive parsing "1.5" and
            // "1.25" would read as 15 and 125, and GreaterThan would halt, so these cases pass
            // only with invariant parsing.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(TaskState.Complete, Plugin.IfCondition(value, operation, met).State);
            Assert.Equal(TaskState.Halted, Plugin.IfCondition(value, operation, notMet).State);
        }

        [Fact]
        public async Task WaitTakesItsSeconds()
        {
            var wait = Plugin.Wait(0.3);
            Assert.False(wait.IsCompleted);
            // The 5-second delay bounds the test, and Same checks that the wait itself finished
            // first.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
        }

        [Fact]
        public void CommandWithWarningsWarnsAtOnceInTheBackground()
        {
            // Blank arguments are unused warnings. The first warning must show up on the console
            // in the background while the final "save" has not yet run.
            Plugin.CommandWithWarnings("one hour", "", "", "", "", "", "save");
            Assert.True(SpinWait.SpinUntil(() => Output.ToString().Contains("console one hour"), 5000));
            Assert.DoesNotContain("save", Output.ToString());
        }

        [Fact]
        public void SendWakeOnLanRejectsAnInvalidMacAndSendsTheMagicPacket()
        {
            // Five bytes instead of six make the address invalid.
            Assert.Equal("Invalid MAC address specified", Plugin.SendWakeOnLan("01-23-45-67-89").Reason);
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
            listener.Client.ReceiveTimeout = 5000;
            // Pointing the sender at loopback keeps the packet on this machine, where the listener
            // on UDP port 9 catches it.
            Plugin.WakeOnLanAddress = IPAddress.Loopback;
            Assert.True(Plugin.SendWakeOnLan("01-23-45-67-89-AB").Status);
            var from = new IPEndPoint(IPAddress.Any, 0);
            var mac = new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB };
            // A magic packet is six 0xFF bytes followed by the MAC sixteen times, 6 + 16 × 6 = 102
            // bytes.
            var expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b));
            Assert.Equal(expected, listener.Receive(ref from));
        }
    }
}
