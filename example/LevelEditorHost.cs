// The example host: does the host editor's part for the module and no more. It creates the
// services, creates and loads the module, starts the editor engine, adds the level viewports and
// opens a new empty level.
using System;
using System.IO;
using System.Linq;
using Stingray.Foundation.Application;
using Stingray.Foundation.DCCLink;
using Stingray.Foundation.Asset;
using Stingray.Foundation.Engine;
using Stingray.Foundation.Host;
using Stingray.Foundation.Level;
using Stingray.Foundation.ObjectEditing;
using Stingray.Foundation.Project;
using Stingray.Foundation.Unit;
using Stingray.Module.LevelEditor;
using Stingray.Options;

public class LevelEditorHost
{
    public readonly ProjectService Project;
    public readonly HostService Host = new HostService();
    public readonly LogService Log = new LogService();
    public readonly MarshallingService Marshalling = new MarshallingService();
    public readonly EngineService Engine = new EngineService();
    public readonly EngineViewportService Viewports = new EngineViewportService();
    public readonly LevelEditingService LevelEditing = new LevelEditingService();
    public readonly ObjectEditingService ObjectEditing;
    public readonly ObjectCreatorService ObjectCreator = new ObjectCreatorService();
    public readonly AssetService Assets;
    public readonly SavableService Savables;
    public readonly DataLocatorService DataLocator = new DataLocatorService(Path.GetDirectoryName(typeof(LevelEditorModule).Assembly.Location));
    public readonly UnitEditingService UnitEditing = new UnitEditingService();
    public readonly DCCLinkService DccLink = new DCCLinkService();
    public readonly LevelEditorModule Module;

    /// <summary>The fixed id of the level viewport at that index of AllLevelViewportNames.</summary>
    public static Guid ViewportId(int index) { return new Guid(index + 1, 0, 0, new byte[8]); }

    public LevelEditorHost(string project_folder)
    {
        Project = new ProjectService(project_folder);
        ObjectEditing = new ObjectEditingService(LevelEditing);
        Assets = new AssetService(Project, Marshalling);
        Savables = new SavableService(Host);
        Module = new LevelEditorModule(LevelEditing, Engine, Host, Log, ObjectCreator, ObjectEditing, Assets, Viewports,
                                       Savables, Project, Marshalling, DataLocator, UnitEditing, DccLink);
        Module.Load(Project);
        Engine.StartEditorEngine();
        for (int i = 0; i < EngineViewportService.AllLevelViewportNames.Length; i++)
            Viewports.AddViewport(ViewportId(i), EngineViewportService.AllLevelViewportNames[i]);
        LevelEditing.CreateNewLevel();
    }

    /// <summary>The user selects these objects of the edited level.</summary>
    public void Select(params string[] ids)
    {
        var level = LevelEditing.EditedLevel.Value;
        ObjectEditing.PerformSetSelectionCommand(ids.Select(id => (object)level.GetObjectById(id).Value).ToReadOnlyList());
    }
}
