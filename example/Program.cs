// Example host: does AMP's part for this plug-in. It loads PluginMain on the stand-in game server
// and runs its scheduled tasks, and the server's operator and player actions, from typed lines.
using CommonCorePlugin;
using ModuleShared;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

var app = new GameServer(Console.Out);
var plugin = new PluginMain(app, new ConsoleLogger());
plugin.Init(out _);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits the line into words: a double-quoted run becomes one word without its quotes and
    // anything else splits at whitespace, so `CommandWithWarnings "one hour" save` gives three
    // words and `""` gives an empty one.
    var words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
    if (words.Length == 0)
        continue;

    try
    {
        // These four server actions skip reflection and go straight to the next line. A bare
        // `join` has no name, throws IndexOutOfRangeException and is reported by the catch.
        switch (words[0])
        {
            case "start":
                app.Start();
                continue;
            case "stop":
                app.Stop();
                continue;
            case "join":
                app.Join(words[1]);
                continue;
            case "leave":
                app.Leave(words[1]);
                continue;
        }

        var method = typeof(PluginMain).GetMethod(words[0]);
        // Only public PluginMain methods marked ScheduleableTask can run, looked up by exact,
        // case-sensitive name.
        if (method?.GetCustomAttribute<ScheduleableTaskAttribute>() == null)
            throw new ArgumentException($"unknown task {words[0]}");

        // Word i+1 fills parameter i: enums are parsed by member name and the rest in the
        // invariant culture, so `Wait 0.5` gives 0.5 on any locale. Extra words are ignored, and
        // too few throw.
        var values = method.GetParameters().Select((p, i) => p.ParameterType.IsEnum
            ? Enum.Parse(p.ParameterType, words[i + 1])
            : Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        var result = method.Invoke(plugin, values);

        // An async task is awaited, so it finishes before the next line is read.
        if (result is Task task)
            await task;
        if (result is RunningTask running)
            Console.WriteLine($"{running.State}: {running.Reason}");
        if (result is ActionResult action)
            Console.WriteLine(action.Status ? "Success" : action.Reason);
    }
    catch (Exception e)
    {
        // Reflection wraps an exception thrown by the task in TargetInvocationException, so the
        // inner message is shown.
        Console.WriteLine($"error: {(e as TargetInvocationException)?.InnerException.Message ?? e.Message}");
    }
}

class ConsoleLogger : ILogger
{
    public void Warning(string Message) => Console.WriteLine($"warning: {Message}");

    public void WriteException(Exception Ex) => Console.WriteLine($"exception: {Ex.Message}");
}
