/*
 * Tests the menus the editor engine asks for on a level viewport and the toolbar menus reached
 * through marshalling. ShowMenu sends a message for the first viewport and returns the host's last
 * call. In that text, submenus nest in brackets, "-" is a separator, "(disabled)" marks refused
 * items, and "[x]" or "[ ]" shows a check. Pick then runs an item of the shown menu by its slash
 * path. Each test prepares the selection, devices, cameras or modes first, because the menu
 * content is built from them when it is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Stingray.Foundation.Camera;
using Stingray.Foundation.Host;
using Stingray.Foundation.Unit;
using Stingray.Module.LevelEditor;
using Xunit;

public class ViewportTests : HostTest
{
    /// <summary>
    /// Name under which the module's remote methods are called through marshalling.
    /// </summary>
    private const string RemoteName = "Stingray.Module.LevelEditor";

    [Fact]
    public void Viewport_menu_offers_find_and_open_for_one_selected_object()
    {
        var host = LoadedHost(out _);
        host.Select("crate_1");
        // One selected unit gets both Find and Open ahead of the edit items.
        Assert.StartsWith("Show [Find Selected Asset in Browser, Open Selected in Unit Editor, -, Cut", ShowMenu(host));
        host.Host.Pick("Find Selected Asset in Browser");
        ShowMenu(host);
        host.Host.Pick("Open Selected in Unit Editor");
        // Find offers the unit's resource path with its .unit extension; Open invokes the asset
        // under the project folder.
        Assert.Equal("EmitEvent OfferGotoResourcePath props/crate.unit", host.Marshalling.Calls.Single());
        Assert.Equal("InvokeAsset " + Folder + "/props/crate.unit", host.Assets.Calls.Single());

        host.Select("smoke_1");
        // A particle effect gets only Find, with the particle editor extension.
        Assert.StartsWith("Show [Find Selected Asset in Browser, -, Cut", ShowMenu(host));
        host.Host.Pick("Find Selected Asset in Browser");
        Assert.Equal("EmitEvent OfferGotoResourcePath fx/smoke.particle_editor", host.Marshalling.Calls.Last());

        host.Select("crate_1", "smoke_1");
        // With two objects selected, neither item is offered.
        Assert.StartsWith("Show [Cut", ShowMenu(host));
    }

    [Fact]
    public void Viewport_menu_cut_copy_paste_need_a_selection_except_paste()
    {
        var host = LoadedHost(out _);
        // With nothing selected, Cut and Copy are disabled but Paste is not.
        Assert.Equal("Show [Cut (disabled), Copy (disabled), Paste, -, Connect to Device [Add Device]]", ShowMenu(host));
        host.Host.Pick("Cut");
        host.Host.Pick("Paste");
        // Picking the disabled Cut only logs the refusal, and Paste still reaches the service.
        Assert.Equal("Disabled Cut", host.Host.Calls.Last());
        Assert.Equal("PasteFromClipboard True", host.LevelEditing.Calls.Single());

        host.Select("crate_1", "ground");
        ShowMenu(host);
        host.Host.Pick("Copy");
        Assert.Equal("CopySelectedLevelObjects", host.LevelEditing.Calls.Last());
    }

    [Fact]
    public void Viewport_menu_moves_the_selection_to_a_layer_or_a_new_one()
    {
        var host = LoadedHost(out _);
        host.Select("crate_1", "smoke_1");
        // The submenu lists Default before Props, unlike the level's own layer order, and ends
        // with New Layer.
        Assert.Contains("Move Selection to Layer [Default, Props, -, New Layer]", ShowMenu(host));
        host.Host.Pick("Move Selection to Layer/Default");
        var level = host.LevelEditing.EditedLevel.Value;
        Assert.Equal("PerformMoveObjectsToLayerCommand Default crate_1 smoke_1", host.LevelEditing.Calls.Last());

        ShowMenu(host);
        // New Layer appends "Layer 1", moves the selection into it and marks the level as needing
        // saving.
        host.Host.Pick("Move Selection to Layer/New Layer");
        Assert.Equal(new[] { "Props", "Default", "Layer 1" }, level.Layers);
        Assert.Equal("Layer 1", ((LevelUnit)level.GetObjectById("crate_1").Value).Layer);
        Assert.True(level.NeedsSaving);
    }

    [Fact]
    public void Viewport_menu_connects_devices_and_sends_to_dcc_applications()
    {
        var host = LoadedHost(out _);
        ShowMenu(host);
        // Add Device only emits an event that opens the connections view.
        host.Host.Pick("Connect to Device/Add Device");
        Assert.Equal("EmitEvent OpenConnections", host.Marshalling.Calls.Single());

        var device = host.Engine.AddDevice("console");
        // Each added device appears with a check that shows whether it is running; picking it
        // toggles that.
        Assert.EndsWith("Connect to Device [[ ] console]]", ShowMenu(host));
        host.Host.Pick("Connect to Device/console");
        Assert.True(device.IsRunning);
        Assert.EndsWith("Connect to Device [[x] console]]", ShowMenu(host));
        host.Host.Pick("Connect to Device/console");
        Assert.False(device.IsRunning);

        // With nothing selected, the connected application is not offered; selecting ground adds
        // the send item.
        host.DccLink.Connect("modeler");
        Assert.DoesNotContain("modeler", ShowMenu(host));
        host.Select("ground");
        ShowMenu(host);
        host.Host.Pick("Send selected level objects to modeler");
        Assert.Equal("StartEditLevel modeler", host.DccLink.Calls.Single());
    }

    [Fact]
    public void Viewport_menu_ignores_unknown_and_non_level_viewports()
    {
        var host = LoadedHost(out _);
        var preview = Guid.NewGuid();
        // A preview viewport of another kind and an unknown id both show no menu.
        host.Viewports.AddViewport(preview, "asset_preview");
        host.Engine.SendEditorMessage("show_viewport_context_menu", new Dictionary<string, object> { { "viewport_id", preview.ToString() } });
        host.Engine.SendEditorMessage("show_viewport_context_menu", new Dictionary<string, object> { { "viewport_id", Guid.NewGuid().ToString() } });
        Assert.Empty(host.Host.Calls);
    }

    [Fact]
    public void Viewport_item_registry_registers_modifies_and_unregisters()
    {
        var host = LoadedHost(out _);
        var picked = new List<string>();
        // The callback receives the picked item's id; registering the same id twice throws
        // ArgumentException.
        host.Module.RegisterViewportContextMenu("Inspect", new ContextMenuItem { label = "Inspect", callback = result => picked.Add(result.ItemId) });
        Assert.Throws<ArgumentException>(() => host.Module.RegisterViewportContextMenu("Inspect", new ContextMenuItem()));
        host.Select("crate_1");
        ShowMenu(host);
        host.Host.Pick("Inspect");
        Assert.Equal("Inspect", picked.Single());

        // Modifying renames the item and changes its check and enabled state. An unknown id is
        // ignored without an error.
        host.Module.ModifyViewPortContextMenu("Inspect", "Inspect Deeply", false, true, true);
        host.Module.ModifyViewPortContextMenu("Unknown", "Nothing", true, true, true);
        Assert.Contains("[x] Inspect Deeply (disabled)", ShowMenu(host));
        // The check query is true only for a registered, checked item; unknown ids and built-in
        // labels give false.
        Assert.Equal(true, host.Marshalling.Invoke(RemoteName, "GetViewportContextMenuCheck", "Inspect"));
        Assert.Equal(false, host.Marshalling.Invoke(RemoteName, "GetViewportContextMenuCheck", "Unknown"));
        Assert.Equal(false, host.Marshalling.Invoke(RemoteName, "GetViewportContextMenuCheck", "Open"));

        // Unregistering removes the item, and unregistering an unknown id does nothing.
        host.Module.UnregisterViewportContextMenu("Inspect");
        host.Module.UnregisterViewportContextMenu("Unknown");
        Assert.DoesNotContain("Inspect", ShowMenu(host));
        Assert.Equal(false, host.Marshalling.Invoke(RemoteName, "GetViewportContextMenuCheck", "Inspect"));
    }

    [Fact]
    public void Visualization_modes_menu_sets_the_mode_of_the_viewport()
    {
        var host = NewHost();
        host.Viewports.AddVisualizationMode("Lighting", "Albedo", "albedo");
        host.Viewports.AddVisualizationMode("Lighting", "Normals", "normals");
        host.Viewports.AddVisualizationMode("Debug", "Overdraw", "overdraw");
        // Modes are grouped by category in the order added, after Full Render.
        Assert.Equal("Show [Full Render, Lighting [Albedo, Normals], Debug [Overdraw]]", ShowMenu(host, "show_visualization_modes_menu"));
        host.Host.Pick("Lighting/Normals");
        ShowMenu(host, "show_visualization_modes_menu");
        host.Host.Pick("Full Render");
        // Picks target the first viewport; a mode sends its key, and Full Render sends an empty
        // one.
        Assert.Equal(new[] { "SetVisualizationModeForViewport level_viewport_1 \"normals\"", "SetVisualizationModeForViewport level_viewport_1 \"\"" },
                     host.Viewports.Calls);

        // A message without a viewport id shows nothing, so the count stays at the two earlier
        // shows.
        host.Engine.SendEditorMessage("show_visualization_modes_menu", new Dictionary<string, object>());
        Assert.Equal(2, host.Host.Calls.Count);
    }

    [Fact]
    public void Cameras_menu_lists_the_viewport_and_level_cameras_and_warns_on_a_malformed_message()
    {
        var host = NewHost();
        host.Viewports.AddCamera(CameraType.DEFAULT, "level_viewport_1", "Perspective");
        host.Viewports.AddCamera(CameraType.DEFAULT, "level_viewport_2", "Top");
        // Only the first viewport's own default camera is listed. With no level cameras, a
        // disabled placeholder stands in for them.
        Assert.Equal("Show [Perspective, -, Cameras [No cameras set up in scene (disabled)]]", ShowMenu(host, "show_viewport_cameras_menu"));
        host.Host.Pick("Cameras/No cameras set up in scene");
        Assert.Equal("Disabled Cameras/No cameras set up in scene", host.Host.Calls.Last());

        host.Viewports.AddCamera(CameraType.LEVEL, "intro", "Intro");
        ShowMenu(host, "show_viewport_cameras_menu");
        host.Host.Pick("Cameras/Intro");
        ShowMenu(host, "show_viewport_cameras_menu");
        host.Host.Pick("Perspective");
        // Level and viewport cameras are both applied by name to the first viewport.
        Assert.Equal(new[] { "SetActiveCamera level_viewport_1 Intro", "SetActiveCamera level_viewport_1 Perspective" }, host.Viewports.Calls);

        // A non-Guid id and an unknown Guid each log one malformed-message warning.
        host.Engine.SendEditorMessage("show_viewport_cameras_menu", new Dictionary<string, object> { { "viewport_id", "not a guid" } });
        host.Engine.SendEditorMessage("show_viewport_cameras_menu", new Dictionary<string, object> { { "viewport_id", Guid.NewGuid().ToString() } });
        Assert.Equal(2, host.Log.Messages.Count(message => message.Type == Stingray.Foundation.Application.LogMessageType.WARNING
                                                          && message.Text.StartsWith("Received malformed show_viewport_cameras_menu message")));
    }

    [Fact]
    public void View_options_menu_toggles_grid_gizmos_and_performance_huds()
    {
        var host = NewHost();
        // Grid and gizmos start on, and every performance HUD starts off.
        Assert.Equal("Show [[x] Grid, [x] Gizmos, Performance Hud [[ ] Artist Performance, [ ] Audio, [ ] Culling Performance, [ ] FPS, "
                     + "[ ] Lua Performance, [ ] Memory Stats, [ ] Network Performance]]", ShowMenu(host, "show_view_options_menu"));
        host.Host.Pick("Grid");
        ShowMenu(host, "show_view_options_menu");
        host.Host.Pick("Performance Hud/Memory Stats");
        ShowMenu(host, "show_view_options_menu");
        host.Host.Pick("Gizmos");

        // The picks are stored in the first viewport's settings, with Memory Stats under the
        // "memory" key.
        var settings = host.Viewports.GetViewportSettingsFromId(LevelEditorHost.ViewportId(0)).Value;
        Assert.False(settings.IsGridVisible || settings.AreGizmosVisible);
        Assert.True(settings.IsPerfhudVisible("memory"));
        Assert.StartsWith("Show [[ ] Grid, [ ] Gizmos, Performance Hud [[ ] Artist Performance", ShowMenu(host, "show_view_options_menu"));
    }

    [Fact]
    public void Toolbar_grid_menu_applies_presets_snap_modes_and_a_custom_step()
    {
        var host = NewHost();
        host.Marshalling.Invoke(RemoteName, "ShowGridOptionsContextMenu");
        // The 1m preset is checked in the grid step group at first.
        Assert.Equal("[x] 1m", host.Host.ShownMenu.GetItems().Single(item => item.Group == "group_grid_step_size" && item.IsChecked).ToString());
        host.Host.Pick("0.5");
        Assert.Equal(0.5, host.LevelEditing.GridStepSize);
        // A preset changes the step but leaves grid snapping off.
        Assert.False(host.LevelEditing.SnapToGrid);

        host.Marshalling.Invoke(RemoteName, "ShowGridOptionsContextMenu");
        host.Host.Pick("Relative");
        host.Marshalling.Invoke(RemoteName, "ShowGridOptionsContextMenu");
        host.Host.Pick("Snap To Surface");
        Assert.Equal("relative", host.LevelEditing.SnapModeName);
        Assert.True(host.LevelEditing.SnapToSurface);
        // The toolbar's Snap To Surface also updates the main menu check.
        Assert.True(host.Host.MenuActions["Edit/Snapping/Snap To Surface"].IsChecked);

        host.Marshalling.Invoke(RemoteName, "ShowGridOptionsContextMenu");
        host.Host.Pick("Custom ...");
        // A custom step also turns grid snapping on and is shown checked with its value, unlike
        // any preset.
        host.Host.Answer("0.25");
        Assert.Equal(0.25, host.LevelEditing.GridStepSize);
        Assert.True(host.LevelEditing.SnapToGrid);
        host.Marshalling.Invoke(RemoteName, "ShowGridOptionsContextMenu");
        Assert.Contains("[ ] 5m, [x] Custom (0.25) ..., -, [ ] Absolute, [x] Relative", host.Host.Calls.Last());

        InCulture("de-DE", () => {
            host.Marshalling.Invoke(RemoteName, "ShowCustomGridOption");
            // The custom dialog shows and reads the step in the current culture.
            Assert.EndsWith("[0,25]", host.Host.Calls.Last());
            host.Host.Answer("0,25");
        });
        Assert.Equal(0.25, host.LevelEditing.GridStepSize);
    }

    [Fact]
    public void Toolbar_rotation_menu_applies_presets_and_a_custom_step()
    {
        var host = NewHost();
        host.Marshalling.Invoke(RemoteName, "ShowRotationOptionsContextMenu");
        // The 45° preset is checked at first.
        Assert.StartsWith("Show [[ ] Custom ..., -, [ ] 1°, [ ] 10°, [x] 45°", host.Host.Calls.Last());
        host.Host.Pick("10°");
        Assert.Equal(10, host.LevelEditing.GridRotationStepSize);
        // A rotation preset leaves rotation snapping on.
        Assert.True(host.LevelEditing.SnapToRotationGrid);

        host.Marshalling.Invoke(RemoteName, "ShowCustomRotationOption");
        host.Host.Answer("15");
        Assert.Equal(15, host.LevelEditing.GridRotationStepSize);
        host.Marshalling.Invoke(RemoteName, "ShowRotationOptionsContextMenu");
        // A custom step shows as checked with its value.
        Assert.StartsWith("Show [[x] Custom (15°) ...", host.Host.Calls.Last());
    }
}
