/*
 * Tests that drive the level editor's main menu through the example host. Each test builds a host
 * from HostTest, either with a new empty level or with the sample level loaded from the temporary
 * project, and runs menu items by their slash-separated paths. It then checks the Disabled and
 * IsChecked flags of the registered actions and the call logs kept by the level editing, object
 * editing and engine services. NewHost and LoadedHost clear the level editing log, so expected
 * call sequences start at the test's own steps. Many steps depend on order: selecting before a
 * selection command, loading before a check mark is read, or opening a dialog before Answer or
 * Cancel.
 */
using System.Collections.Generic;
using System.Linq;
using Stingray.Foundation.Level;
using Xunit;

public class MenuTests : HostTest
{
    /// <summary>
    /// Level file commands whose enabling is always asserted as one group.
    /// </summary>
    private static readonly string[] LevelMenus = { "File/New Level", "File/Open Level", "File/Save Level", "File/Save Level As" };
    /// <summary>
    /// Commands that need at least one selected object; they start disabled on a freshly loaded
    /// level because nothing is selected yet.
    /// </summary>
    private static readonly string[] SelectionMenus = { "File/Export Selected", "Edit/Duplicate", "Edit/Cut", "Edit/Copy", "Edit/Delete" };

    /// <summary>
    /// Collapses the Disabled flags of the given paths into their distinct values, so { false }
    /// means all are enabled and { true, false } means they disagree.
    /// </summary>
    private static IEnumerable<bool> Disabled(LevelEditorHost host, string[] paths)
    {
        return paths.Select(path => host.Host.MenuActions[path].Disabled).Distinct();
    }

    [Fact]
    public void Load_registers_the_menus_in_order_and_unload_removes_the_handlers()
    {
        var host = LoadedHost(out _);
        // Distinct keeps first-seen order, so this checks the order in which the top-level menus
        // were registered, not just that they exist.
        Assert.Equal(new[] { "File", "Edit", "Window" }, host.Host.MenuItems.Select(item => item.path.Split('/')[0]).Distinct());
        Assert.Equal(110, host.Host.MenuActions["File/New Level"].Order);

        // After Unload, a menu request, a change of the loading flag and a new selection must
        // reach no handler. No host call is logged, and the flags keep their pre-unload values, so
        // the selection menus stay disabled even with crate_1 selected.
        host.Module.Unload();
        ShowMenu(host);
        // Had the handlers survived, this would disable the level menus, as the next test shows.
        host.LevelEditing.IsLoadingLevel = true;
        host.Select("crate_1");

        Assert.Empty(host.Host.Calls);
        Assert.Equal(new[] { false }, Disabled(host, LevelMenus));
        Assert.Equal(new[] { true }, Disabled(host, SelectionMenus));
    }

    [Fact]
    public void Level_menus_are_disabled_without_an_editor_engine_or_while_a_level_loads()
    {
        var host = NewHost();
        var path = WriteLevel();
        var seen = new List<bool>();
        // Records the Open Level flag on each loading change, so seen holds the flag as it was
        // while loading and again after loading.
        host.LevelEditing.PropertyChanged += (sender, e) => {
            if (e.PropertyName == "IsLoadingLevel")
                seen.Add(host.Host.MenuActions["File/Open Level"].Disabled);
        };
        Assert.Equal(new[] { false }, Disabled(host, LevelMenus));

        host.LevelEditing.LoadLevel(path);
        // Disabled while the level loads, then enabled again once loading ends.
        Assert.Equal(new[] { true, false }, seen);

        // With no editor engine, the level menus turn disabled. Running New Level only logs the
        // refusal, so the loaded level and its save path stay in place.
        host.Engine.TerminateEditorEngine();
        host.LevelEditing.LoadLevel(path);
        Assert.Equal(new[] { true }, Disabled(host, LevelMenus));
        host.Host.RunMenu("File/New Level");
        Assert.Equal("Disabled File/New Level", host.Host.Calls.Last());
        Assert.True(host.LevelEditing.SaveFilePath.IsSome);

        // A restarted engine enables the level menus again.
        host.Engine.RestartEditorEngine();
        Assert.Equal(new[] { false }, Disabled(host, LevelMenus));
    }

    [Fact]
    public void Selection_menus_follow_the_selection()
    {
        var host = LoadedHost(out _);
        Assert.Equal(new[] { true }, Disabled(host, SelectionMenus));
        // A disabled item does not run its handler; the host only logs the refusal.
        host.Host.RunMenu("Edit/Duplicate");
        Assert.Equal("Disabled Edit/Duplicate", host.Host.Calls.Last());

        host.Select("crate_1");
        Assert.Equal(new[] { false }, Disabled(host, SelectionMenus));
    }

    [Fact]
    public void Edit_commands_reach_the_level_editing_service()
    {
        var host = LoadedHost(out _);
        host.Select("crate_1");
        // Paste is not in SelectionMenus but still runs here; the expected log keeps the menu
        // order and shows Paste passing True.
        foreach (var command in new[] { "Duplicate", "Cut", "Copy", "Paste", "Delete" })
            host.Host.RunMenu("Edit/" + command);
        Assert.Equal(new[] { "CloneSelection", "CutSelectedLevelObjects", "CopySelectedLevelObjects", "PasteFromClipboard True", "DeleteLevelSelectedObjects" },
                     host.LevelEditing.Calls);
    }

    [Fact]
    public void Deselect_all_clears_a_pending_creator_pick_first()
    {
        var host = LoadedHost(out _);
        host.Select("crate_1");
        // A pending pick in the object creator has priority over the selection for Deselect All.
        host.ObjectCreator.SelectedItem = "props/lamp";

        // The first run only drops the creator pick and keeps the single selected object.
        host.Host.RunMenu("Edit/Deselect All");
        Assert.Null(host.ObjectCreator.SelectedItem);
        Assert.Single(host.ObjectEditing.SelectedObjects);

        // The second run clears both the object editing selection and the ids stored in the level.
        host.Host.RunMenu("Edit/Deselect All");
        Assert.Empty(host.ObjectEditing.SelectedObjects);
        Assert.Empty(host.LevelEditing.EditedLevel.Value.SelectedObjectIds);
    }

    [Fact]
    public void Tools_switch_and_pressing_one_again_flips_its_mode()
    {
        var host = NewHost();
        var level_editing = host.LevelEditing;
        // Per the asserts, the first press of Select gives crossing selection and a second press
        // switches to window selection.
        host.Host.RunMenu("Edit/Select");
        Assert.Equal(LevelEditingConstantNames.SelectionCrossingName, level_editing.SelectionModeName);
        host.Host.RunMenu("Edit/Select");
        Assert.Equal(LevelEditingConstantNames.SelectionWindowName, level_editing.SelectionModeName);

        host.Host.RunMenu("Edit/Move");
        Assert.Equal(LevelEditingConstantNames.MoveToolName, level_editing.SelectedToolName);
        // Pressing Move again keeps the tool and changes the translation reference to local;
        // Rotate behaves the same for rotation.
        host.Host.RunMenu("Edit/Move");
        Assert.Equal(LevelEditingConstantNames.ReferenceLocalName, level_editing.CoordReferenceSystemTranslationName);

        host.Host.RunMenu("Edit/Rotate");
        host.Host.RunMenu("Edit/Rotate");
        Assert.Equal(LevelEditingConstantNames.ReferenceLocalName, level_editing.CoordReferenceSystemRotationName);

        host.Host.RunMenu("Edit/Scale");
        Assert.Equal(LevelEditingConstantNames.ScaleToolName, level_editing.SelectedToolName);
        host.Host.RunMenu("Edit/Placement");
        Assert.Equal(LevelEditingConstantNames.PlaceToolName, level_editing.SelectedToolName);
    }

    [Fact]
    public void Snap_toggles_turn_global_snapping_on_and_the_check_marks_follow_the_flags()
    {
        var host = NewHost();
        var actions = host.Host.MenuActions;
        // Turning on one snap kind also turns on global snapping and its check mark.
        host.Host.RunMenu("Edit/Snapping/Snap To Grid");
        Assert.True(host.LevelEditing.SnapToGrid);
        Assert.True(actions["Edit/Snapping/Snapping Enabled"].IsChecked);
        Assert.True(actions["Edit/Snapping/Snap To Grid"].IsChecked);

        // Turning that snap kind off again leaves global snapping on; only its own check clears.
        host.Host.RunMenu("Edit/Snapping/Snap To Grid");
        Assert.True(host.LevelEditing.SnapGlobal);
        Assert.False(actions["Edit/Snapping/Snap To Grid"].IsChecked);

        // Switching global snapping off and then enabling rotation snap turns global snapping back
        // on.
        host.Host.RunMenu("Edit/Snapping/Snapping Enabled");
        host.Host.RunMenu("Edit/Snapping/Rotation Snap");
        Assert.True(host.LevelEditing.SnapGlobal);
        Assert.True(actions["Edit/Snapping/Rotation Snap"].IsChecked);

        // Point and surface snapping may both be on at once; neither clears the other.
        host.Host.RunMenu("Edit/Snapping/Snap To Point");
        host.Host.RunMenu("Edit/Snapping/Snap To Surface");
        Assert.True(actions["Edit/Snapping/Snap To Surface"].IsChecked && actions["Edit/Snapping/Snap To Point"].IsChecked);

        // Setting the flag on the service directly also clears the check mark, so checks follow
        // the service's flags rather than menu runs.
        host.LevelEditing.SnapToPoint = false;
        Assert.False(actions["Edit/Snapping/Snap To Point"].IsChecked);
    }

    [Fact]
    public void Grid_size_dialog_shows_the_size_and_refuses_invalid_input()
    {
        var host = NewHost();
        host.Host.RunMenu("Edit/Grid Size...");
        // The dialog shows the current grid size in brackets; a new level starts at 100.
        Assert.EndsWith("[100]", host.Host.Calls.Last());

        // Negative and non-numeric answers are refused and the dialog stays open. Skip(1) drops
        // the call that opened it.
        host.Host.Answer("-2");
        host.Host.Answer("wide");
        Assert.Equal(new[] { "Refused -2", "Refused wide" }, host.Host.Calls.Skip(1));
        // A valid answer sets the size and closes the dialog.
        host.Host.Answer("4.5");
        Assert.Equal(4.5, host.LevelEditing.GridSize);
        Assert.Null(host.Host.Dialog);

        host.Host.RunMenu("Edit/Grid Size...");
        // Cancelling keeps the size from before.
        host.Host.Cancel();
        Assert.Equal(4.5, host.LevelEditing.GridSize);

        // A comma-decimal user accepts the size as shown and keeps it.
        InCulture("de-DE", () => {
            host.Host.RunMenu("Edit/Grid Size...");
            // Showing and parsing both follow the current culture, so 4.5 appears as 4,5 and reads
            // back as 4.5.
            Assert.EndsWith("[4,5]", host.Host.Calls.Last());
            host.Host.Answer("4,5");
        });
        Assert.Equal(4.5, host.LevelEditing.GridSize);
    }

    [Fact]
    public void Grid_and_gizmos_toggle_the_level_and_their_checks_follow_the_current_level()
    {
        var host = NewHost();
        var actions = host.Host.MenuActions;
        // On a new level, gizmos start visible; toggling hides them, marks the level as needing
        // saving and clears the check.
        host.Host.RunMenu("Edit/Gizmos");
        var level = host.LevelEditing.EditedLevel.Value;
        Assert.False(level.AreGizmosVisible);
        Assert.True(level.NeedsSaving);
        Assert.False(actions["Edit/Gizmos"].IsChecked);

        // The sample level has the grid off and gizmos on, and loading it sets both checks to
        // those values.
        host.LevelEditing.LoadLevel(WriteLevel());
        Assert.False(actions["Edit/Grid"].IsChecked);
        Assert.True(actions["Edit/Gizmos"].IsChecked);
        host.Host.RunMenu("Edit/Grid");
        Assert.True(host.LevelEditing.EditedLevel.Value.ShowGridAtOrigin);
        // The grid toggle goes through the undoable command with the new value.
        Assert.Equal("PerformSetShowGridAtOriginCommand True", host.LevelEditing.Calls.Last());
        Assert.True(actions["Edit/Grid"].IsChecked);
    }

    [Fact]
    public void Object_visibility_commands_hide_and_unhide()
    {
        var host = LoadedHost(out _);
        var level = host.LevelEditing.EditedLevel.Value;
        // With nothing selected, Hide Unselected makes no call at all.
        host.Host.RunMenu("Edit/Object Visibility/Hide Unselected");
        Assert.Empty(host.LevelEditing.Calls);

        host.Select("crate_1");
        // With crate_1 selected, every other object, including the particle effect, is hidden and
        // the crate stays visible.
        host.Host.RunMenu("Edit/Object Visibility/Hide Unselected");
        Assert.Equal(VisibilityType.HIDDEN, level.GetObjectGlobalVisibility("smoke_1"));
        Assert.Equal(VisibilityType.VISIBLE, level.GetObjectGlobalVisibility("crate_1"));

        // Toggles the selected objects, here hiding the crate.
        host.Host.RunMenu("Edit/Object Visibility/Hide \\ Unhide Selected");
        Assert.Equal(VisibilityType.HIDDEN, level.GetObjectGlobalVisibility("crate_1"));

        host.Host.RunMenu("Edit/Object Visibility/Unhide All");
        Assert.All(level.GetLevelObjectIds(), id => Assert.Equal(VisibilityType.VISIBLE, level.GetObjectGlobalVisibility(id)));
        // Unhide All sends one call with every object id, units and the particle effect alike.
        Assert.Equal("PerformSetObjectsVisibility True crate_1 ground smoke_1", host.LevelEditing.Calls.Last());
    }

    [Fact]
    public void Frame_all_and_frame_selected()
    {
        var host = LoadedHost(out _);
        host.Select("ground");
        // Frame All passes all three objects, while Frame Selected passes only the selected
        // ground.
        host.Host.RunMenu("Edit/Frame All");
        host.Host.RunMenu("Edit/Frame Selected");
        Assert.Equal(new[] { "FrameLevelObjectsInFocusedViewport crate_1 ground smoke_1", "FrameLevelObjectsInFocusedViewport ground" },
                     host.LevelEditing.Calls);
    }

    [Fact]
    public void Test_level_starts_and_stops_and_run_project_runs()
    {
        var host = LoadedHost(out var path);
        // Test Level toggles: a second press stops the test. Stop also ends a running test, and
        // every start passes the running mode and the level's path.
        host.Host.RunMenu("Edit/Level Testing/Test Level");
        Assert.True(host.LevelEditing.IsTestingLevel());
        host.Host.RunMenu("Edit/Level Testing/Test Level");
        Assert.False(host.LevelEditing.IsTestingLevel());
        host.Host.RunMenu("Edit/Level Testing/Test Level");
        host.Host.RunMenu("Edit/Level Testing/Stop");
        Assert.Equal(new[] { "TestLevel RUNNING " + path, "StopTesting", "TestLevel RUNNING " + path, "StopTesting" }, host.LevelEditing.Calls);

        // The menu item and the marshalled RunCurrentProject both run the project on the engine.
        host.Host.RunMenu("Edit/Level Testing/Run Project");
        host.Marshalling.Invoke("Stingray.Module.LevelEditor", "RunCurrentProject");
        Assert.Equal(new[] { "RunProject", "RunProject" }, host.Engine.Calls);
    }

    [Fact]
    public void Engine_restart_and_terminate()
    {
        var host = NewHost();
        // Restart replaces the engine instance, and Terminate leaves none.
        var engine = host.Engine.EditorEngine;
        host.Host.RunMenu("Edit/Engine/Restart Engine");
        Assert.NotSame(engine, host.Engine.EditorEngine);
        host.Host.RunMenu("Edit/Engine/Terminate Engine");
        Assert.Null(host.Engine.EditorEngine);
        Assert.Equal(new[] { "RestartEditorEngine", "TerminateEditorEngine" }, host.Engine.Calls);
    }

    [Fact]
    public void Lighting_clears_and_bakes_reflection_probes()
    {
        var host = NewHost();
        // Each lighting item maps to one level editing call, in the order run.
        host.Host.RunMenu("Window/Lighting/Clear Reflection Probes");
        host.Host.RunMenu("Window/Lighting/Bake Reflection Probes");
        Assert.Equal(new[] { "ClearReflectionProbes", "BakeReflectionProbes" }, host.LevelEditing.Calls);
    }
}
