// The start: loads the module in the example host and runs a user's commands, one a line, from
// standard input. After each command it prints what each service passed on, new log messages,
// what a call returned and any exception. The README lists the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stingray.Foundation.Camera;
using Stingray.Foundation.Engine;
using Stingray.Foundation.Level;
using Stingray.Foundation.ObjectEditing;
using Stingray.Module.LevelEditor;
using Stingray.Options;
using Stingray.ViewModel.Attributes;

// The first command-line argument, if any, names the project folder; with no argument, null goes
// to the host.
var host = new LevelEditorHost(args.Length > 0 ? args[0] : null);
// Pairs each service's Calls record with the prefix that Print puts before its lines, and Print
// walks them in this order.
var calls = new (string Name, List<string> Lines)[] {
    ("host", host.Host.Calls), ("level", host.LevelEditing.Calls), ("objects", host.ObjectEditing.Calls),
    ("engine", host.Engine.Calls), ("viewports", host.Viewports.Calls), ("assets", host.Assets.Calls),
    ("marshalling", host.Marshalling.Calls), ("savables", host.Savables.Calls), ("dcc", host.DccLink.Calls),
};
// printed[i] counts the lines of calls[i] already echoed, and printed_messages counts the log
// messages already echoed, so each Print shows only what is new since the last one.
var printed = new int[calls.Length];
int printed_messages = 0;
// Kept between commands: "explore" sets it and "components" uses it, so "components" before an
// "explore" that returned an explorer throws, and the loop reports the error.
IObjectExplorerViewModel explorer = null;

host.LevelEditing.PropertyChanged += (sender, e) =>
    Console.WriteLine("level: " + e.PropertyName + " = " + typeof(LevelEditingService).GetProperty(e.PropertyName).GetValue(host.LevelEditing));
// Prints FocusedViewportId whichever module property changed.
host.Module.PropertyChanged += (sender, e) => Console.WriteLine("module: " + e.PropertyName + " = " + host.Module.FocusedViewportId);
// ViewportId(i) puts i + 1 in the Guid's first field, so level_viewport_1 prints as
// 00000001-0000-0000-0000-000000000000.
for (int i = 0; i < EngineViewportService.AllLevelViewportNames.Length; i++)
    Console.WriteLine("viewport " + EngineViewportService.AllLevelViewportNames[i] + " " + LevelEditorHost.ViewportId(i));
Print();

while (true)
{
    if (!Console.IsInputRedirected)
        Console.Write("> ");
    var line = Console.ReadLine();
    // Empty entries are dropped, so "menu   File/New" gives the words menu and File/New, and rest
    // rejoins the later words with single spaces.
    var words = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The null check must come first, because words is null at the end of input.
    if (line == null || words.FirstOrDefault() == "quit")
        break;
    if (words.Length == 0)
        continue;
    try
    {
        var result = Run(words[0], string.Join(" ", words.Skip(1)), words.Skip(1).ToArray());
        if (result != null)
            Console.WriteLine("returned " + result);
    }
    catch (Exception e)
    {
        // Only the exception's type and message are shown; the loop then goes on, and the Print
        // after it still shows the calls made before the throw.
        Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
    }
    Print();
}

object Run(string command, string rest, string[] words)
{
    switch (command)
    {
        case "menu": host.Host.RunMenu(rest); break;
        case "engine":
            // Each later word is key=value, split at the first '=', so "a=x=y" gives key a and
            // value "x=y"; a word without '=' or a repeated key throws.
            host.Engine.SendEditorMessage(words[0], words.Skip(1).Select(word => word.Split('=', 2))
                                                         .ToDictionary(pair => pair[0], pair => (object)pair[1]));
            break;
        case "pick": host.Host.Pick(rest); break;
        case "answer": host.Host.Answer(rest); break;
        case "cancel": host.Host.Cancel(); break;
        case "call":
            var arg = string.Join(" ", words.Skip(1));
            // The front end passes an empty field as an empty string.
            var no_args = arg == "" && host.Module.GetType().GetMethod(words[0])?.GetParameters().Length != 1;
            // With an empty argument, a method with exactly one parameter still gets "" and any
            // other method gets no arguments, so "call Foo" suits both Foo(string) and Foo().
            return host.Marshalling.Invoke(RemoteIdentifier.GetName(host.Module), words[0], no_args ? new string[0] : new[] { arg });
        case "menus":
            host.Host.MenuActions.Values.ForEach(action => Console.WriteLine("menu " + action));
            break;
        case "asset": host.Assets.InvokeAsset(rest); break;
        case "action": return host.Assets.RunAction(rest);
        case "select": host.Select(words); break;
        case "explore":
            explorer = host.UnitEditing.CreateObjectExplorer(host.ObjectEditing.SelectedObjects);
            if (explorer == null)
                return "no explorer";
            var descriptor = explorer.CustomEditorDescriptor;
            new[] { descriptor.Html }.Concat(descriptor.ControllerFiles).Concat(descriptor.CssFiles)
                .ForEach(path => Console.WriteLine(path + (File.Exists(path) ? " (exists)" : " (missing)")));
            break;
        case "components": ((UnitExplorerViewModel)explorer).EditComponents(words.Cast<object>().ToList()); break;
        // Only "on" turns sub-object mode on; any other text turns it off.
        case "subobject": host.LevelEditing.IsSubObjectModeActive = rest == "on"; break;
        case "creator": host.ObjectCreator.SelectedItem = rest == "" ? null : rest; break;
        case "focus": host.Viewports.Focus(rest); break;
        case "device": host.Engine.AddDevice(rest); break;
        case "dcc": host.DccLink.Connect(rest); break;
        case "mode": host.Viewports.AddVisualizationMode(words[0], words[1], words[2]); break;
        case "camera":
            var camera_name = string.Join(" ", words.Skip(1));
            // "camera level Name" adds a level camera whose name and display name are both Name;
            // otherwise the first word is the camera's name and the rest is its display name.
            if (words[0] == "level")
                host.Viewports.AddCamera(CameraType.LEVEL, camera_name, camera_name);
            else
                host.Viewports.AddCamera(CameraType.DEFAULT, words[0], camera_name);
            break;
        case "saveall": host.Savables.SaveAll(); break;
        case "unload": host.Module.Unload(); break;
        // The loop catches this and prints it as an error, like any other failing command.
        default: throw new ArgumentException("unknown command " + command);
    }
    return null;
}

void Print()
{
    for (int i = 0; i < calls.Length; i++)
        for (; printed[i] < calls[i].Lines.Count; printed[i]++)
            Console.WriteLine(calls[i].Name + ": " + calls[i].Lines[printed[i]]);
    for (; printed_messages < host.Log.Messages.Count; printed_messages++)
        Console.WriteLine("log " + host.Log.Messages[printed_messages].Type + ": " + host.Log.Messages[printed_messages].Text);
}
