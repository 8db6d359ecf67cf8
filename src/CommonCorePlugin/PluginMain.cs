/*
 * Adds schedulable maintenance tasks to a hosted application: update and restart, restart or stop
 * only when no users are connected, conditional checks, timed waits, a console command with
 * countdown warnings, and Wake-on-LAN. The constructor subscribes to state changes and, when the
 * application exposes a user list, to user-leave events. ScheduleEmptyUpdate sets PendingUpdate
 * while users are present, PluginMain_UserLeaves consumes that flag once the list is empty and
 * runs UpdateAndRestart, and App_StateChanged clears it if the application stops or crashes first.
 * Console and UserList come from casting the application, so tasks needing them return without
 * action when they are null.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CommonCorePlugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly ILogger log;
        /// <summary>
        /// Set by ScheduleEmptyUpdate while users are connected, and cleared before the deferred
        /// update starts or when the application stops or crashes, so one request yields at most
        /// one update.
        /// </summary>
        private bool PendingUpdate = false;

        public override bool HasFrontendContent => false;

        public override IEnumerable<SettingStore> SettingStores => Enumerable.Empty<SettingStore>();

        public IApplicationWrapper App { get; }
        public IPAddress WakeOnLanAddress { get; set; } = IPAddress.Broadcast;
        /// <summary>
        /// Null when the application does not implement IHasWriteableConsole.
        /// </summary>
        private IHasWriteableConsole Console { get; }
        /// <summary>
        /// Null when the application does not implement IHasSimpleUserList.
        /// </summary>
        private IHasSimpleUserList UserList { get; }

        public PluginMain(IApplicationWrapper app, ILogger log)
        {
            App = app;
            this.log = log;

            app.StateChanged += App_StateChanged;
            Console = app as IHasWriteableConsole;

            UserList = app as IHasSimpleUserList;

            // Without a user list no leave events arrive, so the empty-server tasks below return
            // early instead.
            if (UserList != null)
                UserList.UserLeaves += PluginMain_UserLeaves;
        }

        private void App_StateChanged(object sender, ApplicationStateChangeEventArgs e)
        {
            // A stop or crash cancels a deferred update, so a user leaving afterwards does not
            // trigger it.
            if (e.NextState == ApplicationState.Stopped || e.NextState == ApplicationState.Crashed)
                PendingUpdate = false;
        }

        /// <summary>
        /// The flag is cleared before awaiting, so another leave event during the update does not
        /// start a second one.
        /// </summary>
        private async void PluginMain_UserLeaves(object sender, UserEventArgs e)
        {
            if (PendingUpdate && !UserList.Users.Any())
            {
                PendingUpdate = false;
                await UpdateAndRestart();
            }
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            APIMethods = new WebMethods(App);
        }

        [ScheduleableTask("Update the application and restart it if it was previously running")]
        public async Task UpdateAndRestart()
        {
            // Captured before Stop changes the state; only Ready counts as running, so a stopped
            // server stays stopped after the update.
            bool wasRunning = (App.State == ApplicationState.Ready);

            App.Stop();
            // Crashed is accepted too, so a crash during shutdown does not leave this waiting
            // forever.
            await App.WaitForStateAsync(ApplicationState.Stopped, ApplicationState.Crashed);

            // When Update returns null, a completed task is awaited and the method moves on at
            // once.
            await (App.Update()?.WaitForCompletionAsync() ?? Task.CompletedTask);

            // Waits for the application to settle back to Stopped after updating before it is
            // started again.
            await App.WaitForStateAsync(ApplicationState.Stopped);

            if (wasRunning)
                App.Start();
        }

        [ScheduleableTask("Restart the application server, but only if it is empty")]
        public void RestartIfEmpty()
        {
            if (this.UserList == null)
                return;

            if (this.UserList.Users.Any())
                return;

            App.Restart();
        }

        [ScheduleableTask("Stop the application server, but only if it is empty")]
        public void StopIfEmpty()
        {
            if (this.UserList == null)
                return;

            if (this.UserList.Users.Any())
                return;

            App.Stop();
        }

        [ScheduleableTask("Schedule an update and restart once the last user leaves, or immediately if empty.")]
        public async Task ScheduleEmptyUpdate()
        {
            if (this.UserList == null)
                return;

            if (this.UserList.Users.Any())
            {
                this.PendingUpdate = true;
                return;
            }

            await this.UpdateAndRestart();
        }

        public enum IfOperators
        {
            Equals,
            NotEquals,
            Contains,
            DoesNotContain,
            GreaterThan,
            LessThan,
            GreaterThanOrEqual,
            LessThanOrEqual,
            RegexMatch,
        }

        [ScheduleableTask("If condition is met", "If {ValueToCheck} {Operation} {ValueToCompare}")]
        public RunningTask IfCondition(string ValueToCheck, IfOperators Operation, string ValueToCompare)
        {
            // Status is always true; State decides whether the schedule continues: Complete when
            // the condition holds, Halted otherwise.
            var task = new RunningTask(null) { Status = true  };

            bool result = false;

            switch (Operation)
            {
                case IfOperators.Equals:
                    result = (ValueToCheck == ValueToCompare);
                    break;
                case IfOperators.NotEquals:
                    result = (ValueToCheck != ValueToCompare);
                    break;
                case IfOperators.Contains:
                    // string.Contains(string) is ordinal, so "Abc" does not contain "abc".
                    result = (ValueToCheck.Contains(ValueToCompare));
                    break;
                case IfOperators.DoesNotContain:
                    result = (!ValueToCheck.Contains(ValueToCompare));
                    break;
                case IfOperators.GreaterThan:
                    // Both values are parsed with the invariant culture, so "1.5" means one and a
                    // half on any locale; "10" > "9" is true numerically. Text that is not a
                    // number throws FormatException.
                    result = (double.Parse(ValueToCheck, CultureInfo.InvariantCulture) > double.Parse(ValueToCompare, CultureInfo.InvariantCulture));
                    break;
                case IfOperators.LessThan:
                    result = (double.Parse(ValueToCheck, CultureInfo.InvariantCulture) < double.Parse(ValueToCompare, CultureInfo.InvariantCulture));
                    break;
                case IfOperators.GreaterThanOrEqual:
                    result = (double.Parse(ValueToCheck, CultureInfo.InvariantCulture) >= double.Parse(ValueToCompare, CultureInfo.InvariantCulture));
                    break;
                case IfOperators.LessThanOrEqual:
                    result = (double.Parse(ValueToCheck, CultureInfo.InvariantCulture) <= double.Parse(ValueToCompare, CultureInfo.InvariantCulture));
                    break;
                case IfOperators.RegexMatch:
                    // ValueToCompare is the regular expression and ValueToCheck the input, e.g.
                    // "Player12" matches "^Player\d+$".
                    result = Regex.IsMatch(ValueToCheck, ValueToCompare);
                    break;
            }

            task.State = result ? TaskState.Complete : TaskState.Halted;
            task.Reason = $"Condition not met: {ValueToCheck} {Operation} {ValueToCompare}";

            return task;
        }

        [ScheduleableTask("Wait", "Wait for {Seconds} seconds")]
        public Task Wait(double Seconds)
        {
            // Seconds becomes milliseconds truncated to an int: 2.5 gives 2500, 0.0004 gives 0.
            return Task.Delay((int)(Seconds * 1000));
        }

        [ScheduleableTask("Run a command in one hour, with warnings (non-blocking)")]
        public void CommandWithWarnings(string OneHour, string ThirtyMins, string FiveMins, string OneMin, string ThirtySecs, string FiveSecs, string Command)
        {
            if (Console == null)
                return;

            // Runs on the thread pool so the scheduler is not held for the full hour; this method
            // returns immediately.
            Task.Run(() => DoCommandWithWarnings(OneHour, ThirtyMins, FiveMins, OneMin, ThirtySecs, FiveSecs, Command));
        }

        /// <summary>
        /// The delays add up to one hour: 30 + 25 + 4 minutes is 59 minutes, then 30 + 25 + 5
        /// seconds is one more minute, so each message prints when that much time remains. Blank
        /// messages are skipped, but their delay still elapses.
        /// </summary>
        private async Task DoCommandWithWarnings(string OneHour, string ThirtyMins, string FiveMins, string OneMin, string ThirtySecs, string FiveSecs, string Command)
        {
            if (Console == null)
                return;

            if (!string.IsNullOrWhiteSpace(OneHour))
                Console.WriteLine(OneHour);

            await Task.Delay(new TimeSpan(0, 30, 0));

            if (!string.IsNullOrWhiteSpace(ThirtyMins))
                Console.WriteLine(ThirtyMins);

            await Task.Delay(new TimeSpan(0, 25, 0));

            if (!string.IsNullOrWhiteSpace(FiveMins))
                Console.WriteLine(FiveMins);

            await Task.Delay(new TimeSpan(0, 4, 0));

            if (!string.IsNullOrWhiteSpace(OneMin))
                Console.WriteLine(OneMin);

            await Task.Delay(new TimeSpan(0, 0, 30));

            if (!string.IsNullOrWhiteSpace(ThirtySecs))
                Console.WriteLine(ThirtySecs);

            await Task.Delay(new TimeSpan(0, 0, 25));

            if (!string.IsNullOrWhiteSpace(FiveSecs))
                Console.WriteLine(FiveSecs);

            await Task.Delay(new TimeSpan(0, 0, 5));

            if (!string.IsNullOrWhiteSpace(Command))
                Console.WriteLine(Command);
        }

        [ScheduleableTask("Send a Wake-On-LAN packet")]
        public ActionResult SendWakeOnLan(string MACAddress)
        {
            // Accepts six two-digit hex pairs separated by '-' or ':', e.g. "0A:1B:2C:3D:4E:5F";
            // separators may be mixed.
            if (!Regex.IsMatch(MACAddress, "^([0-9A-Fa-f]{2}[-:]){5}([0-9A-Fa-f]{2})$"))
                return ActionResult.FailureReason("Invalid MAC address specified");

            string[] macBytes = MACAddress.Split('-', ':');

            if (macBytes.Length != 6)
                throw new ArgumentException("MAC address should contain 6 hex numbers");

            byte[] address = new byte[6];

            // Each pair is parsed as base 16, so "5F" becomes 95.
            for (int i = 0; i < 6; i++)
                address[i] = Convert.ToByte(macBytes[i], 16);

            try
            {
                UdpClient client = new UdpClient();
                // Connect on UDP only sets the default destination; port 9 is the usual
                // Wake-on-LAN port, and the address defaults to the limited broadcast
                // 255.255.255.255.
                client.Connect(WakeOnLanAddress, 9);

                // Magic packet: six 0xFF bytes followed by the MAC repeated 16 times, 6 + 16 × 6 =
                // 102 bytes.
                byte[] packet = new byte[17 * 6];

                for (int i = 0; i < 6; i++)
                    packet[i] = 0xFF;

                for (int i = 0; i < 16; i++)
                    Array.Copy(address, 0, packet, 6 + i * 6, 6);

                client.Send(packet, packet.Length);

                client.Close();

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                log.Warning($"Failed to send WOL packet to {MACAddress}");
                log.WriteException(e);
                return ActionResult.FailureReason($"Unable to send WOL packet: {e.Message}");
            }
        }
    }
}
