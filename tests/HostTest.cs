using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>Each test gets its own project folder and an example host, as the start joins the module.</summary>
public abstract class HostTest : IDisposable
{
    protected const string LevelJson = @"{""layers"": [""Props"", ""Default""], ""show_grid_at_origin"": false, ""gizmos_visible"": true,
        ""units"": [{""id"": ""crate_1"", ""type"": ""props/crate"", ""layer"": ""Props"", ""hidden"": false, ""components"": [""mesh"", ""light""]},
                    {""id"": ""ground"", ""type"": ""terrain/ground"", ""layer"": ""Default"", ""hidden"": false, ""components"": [], ""terrain"": ""ground_terrain""}],
        ""particle_effects"": [{""id"": ""smoke_1"", ""effect"": ""fx/smoke"", ""layer"": ""Default"", ""hidden"": false}]}";

    protected readonly string Folder = Directory.CreateTempSubdirectory("level-editor-").FullName;

    public void Dispose() { Directory.Delete(Folder, true); }

    /// <summary>A host with a new empty level; its level editing calls start after that.</summary>
    protected LevelEditorHost NewHost(bool with_project = true)
    {
        var host = new LevelEditorHost(with_project ? Folder : null);
        host.LevelEditing.Calls.Clear();
        return host;
    }

    protected string WriteLevel(string name = "levels/main.level", string json = LevelJson)
    {
        var path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json);
        return path;
    }

    protected LevelEditorHost LoadedHost(out string path)
    {
        var host = NewHost();
        path = WriteLevel();
        host.LevelEditing.LoadLevel(path);
        host.LevelEditing.Calls.Clear();
        return host;
    }

    /// <summary>Runs the steps as a user whose culture is the one named.</summary>
    protected static void InCulture(string name, Action steps)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(name);
        try { steps(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    protected static Dictionary<string, object> Viewport(int index)
    {
        return new Dictionary<string, object> { { "viewport_id", LevelEditorHost.ViewportId(index).ToString() } };
    }

    /// <summary>The editor engine asks for a menu of the first level viewport; gives the menu shown.</summary>
    protected static string ShowMenu(LevelEditorHost host, string message = "show_viewport_context_menu")
    {
        host.Engine.SendEditorMessage(message, Viewport(0));
        return host.Host.Calls.LastOrDefault();
    }
}
