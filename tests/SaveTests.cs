/*
 * Tests saving and opening levels from the menu, the asset browser and the save-all service. Edits
 * made with Edit/Grid mark the level as needing saving, which makes New Level, Open and asset
 * invocations ask to save first. Dialogs opened by a menu run are closed by Answer or Cancel
 * before the next assert, and file contents are checked by the show_grid_at_origin value written
 * to disk.
 */
using System.IO;
using System.Linq;
using Xunit;

public class SaveTests : HostTest
{
    [Fact]
    public void New_level_asks_to_save_first_and_cancel_keeps_the_level()
    {
        var host = LoadedHost(out var path);
        var loaded = host.LevelEditing.EditedLevel.Value;
        // Marks the level as changed so New Level asks to save first.
        host.Host.RunMenu("Edit/Grid");

        host.Host.RunMenu("File/New Level");
        Assert.StartsWith("OpenMessageBoxDialog Save", host.Host.Calls.Last());
        // Cancel keeps the very same level instance.
        host.Host.Answer("cancel");
        Assert.Same(loaded, host.LevelEditing.EditedLevel.Value);

        host.Host.RunMenu("File/New Level");
        // "no" discards the change: the new level is empty with no path, and the file still holds
        // the old grid value.
        host.Host.Answer("no");
        Assert.Empty(host.LevelEditing.EditedLevel.Value.AllLevelObjects);
        Assert.True(host.LevelEditing.SaveFilePath.IsNone);
        Assert.Contains("\"show_grid_at_origin\": false", File.ReadAllText(path));

        host.LevelEditing.LoadLevel(path);
        host.Host.RunMenu("Edit/Grid");
        host.Host.RunMenu("File/New Level");
        // "yes" writes the change to the old path before starting the new level.
        host.Host.Answer("yes");
        Assert.Contains("\"show_grid_at_origin\": true", File.ReadAllText(path));
        Assert.True(host.LevelEditing.SaveFilePath.IsNone);
    }

    [Fact]
    public void Open_level_picks_among_the_project_levels_by_resource_name()
    {
        var host = NewHost();
        WriteLevel("levels/a.level");
        var b = WriteLevel("levels/b.level");
        // Only .level files are offered, named by project-relative path without extension;
        // notes.txt is left out.
        WriteLevel("levels/notes.txt");

        host.Host.RunMenu("File/Open Level");
        Assert.Equal(new[] { "levels/a", "levels/b" }, host.Host.Dialog.Choices.OrderBy(choice => choice));
        host.Host.Answer("levels/b");
        Assert.Equal(b, host.LevelEditing.SaveFilePath.Value);
        // Two units plus one particle effect make three objects.
        Assert.Equal(3, host.LevelEditing.EditedLevel.Value.AllLevelObjects.Count());

        var no_project = NewHost(with_project: false);
        no_project.Host.RunMenu("File/Open Level");
        // With no project, no dialog opens and one message is logged.
        Assert.Null(no_project.Host.Dialog);
        Assert.Equal("No level can be selected for an undefined project.", no_project.Log.Messages.Single().Text);
    }

    [Fact]
    public void Opening_a_level_asset_loads_it_after_the_save_step()
    {
        var host = NewHost();
        var path = WriteLevel();
        // The edit makes the asset invocation ask to save first; cancelling leaves nothing loaded.
        host.Host.RunMenu("Edit/Grid");
        host.Assets.InvokeAsset("levels/main.level");
        host.Host.Cancel();
        Assert.True(host.LevelEditing.SaveFilePath.IsNone);

        host.Assets.InvokeAsset("levels/main.level");
        host.Host.Answer("no");
        // After "no", the level is loaded and its save path uses forward slashes.
        Assert.Equal(path.Replace('\\', '/'), host.LevelEditing.SaveFilePath.Value);

        // A non-level asset does not change the open level.
        host.Assets.InvokeAsset("props/crate.unit");
        Assert.Equal(path.Replace('\\', '/'), host.LevelEditing.SaveFilePath.Value);
    }

    [Fact]
    public void Save_level_saves_in_place_a_new_level_through_the_dialog_and_refuses_a_read_only_file()
    {
        var host = LoadedHost(out var path);
        host.Host.RunMenu("Edit/Grid");
        host.Host.RunMenu("File/Save Level");
        Assert.Contains("\"show_grid_at_origin\": true", File.ReadAllText(path));
        // Saving in place writes the file and clears NeedsSaving.
        Assert.False(host.LevelEditing.NeedsSaving);

        File.SetAttributes(path, FileAttributes.ReadOnly);
        host.Host.RunMenu("Edit/Grid");
        // The read-only file is refused with a message box, and the file keeps the earlier save.
        host.Host.RunMenu("File/Save Level");
        Assert.Equal("OpenMessageBoxDialog Level Editor: Read-only and/or mapped level cannot be overwritten [ok]", host.Host.Calls.Last());
        Assert.Contains("\"show_grid_at_origin\": true", File.ReadAllText(path));
        // Restored so Dispose can delete the temporary folder.
        File.SetAttributes(path, FileAttributes.Normal);

        host.LevelEditing.CreateNewLevel();
        // A new level has no path, so saving asks for one and adopts the answer.
        host.Host.RunMenu("File/Save Level");
        var new_path = Path.Combine(Folder, "new.level");
        host.Host.Answer(new_path);
        Assert.Equal(new_path, host.LevelEditing.SaveFilePath.Value);
        Assert.True(File.Exists(new_path));
    }

    [Fact]
    public void Save_level_as_writes_the_level_at_the_answered_path()
    {
        var host = LoadedHost(out _);
        host.Host.RunMenu("File/Save Level As");
        var copy = Path.Combine(Folder, "copy.level");
        host.Host.Answer(copy);
        // Reloading the copy shows that layer order and all three objects were written.
        host.LevelEditing.LoadLevel(copy);
        Assert.Equal(new[] { "Props", "Default" }, host.LevelEditing.EditedLevel.Value.Layers);
        Assert.Equal(3, host.LevelEditing.EditedLevel.Value.AllLevelObjects.Count());
    }

    [Fact]
    public void Save_all_saves_the_level_at_its_path_or_through_the_dialog()
    {
        var host = LoadedHost(out var path);
        host.Host.RunMenu("Edit/Grid");
        host.Savables.SaveAll();
        Assert.Contains("\"show_grid_at_origin\": true", File.ReadAllText(path));
        // SaveAll saves in place and logs one auto-save for the level editing service.
        Assert.Equal("AutoSave LevelEditingService", host.Savables.Calls.Single());

        host.LevelEditing.CreateNewLevel();
        // An unchanged new level needs no dialog; only after an edit does SaveAll ask for a path.
        // The log holds one entry per SaveAll, three in all.
        host.Savables.SaveAll();
        Assert.Null(host.Host.Dialog);
        host.Host.RunMenu("Edit/Grid");
        host.Savables.SaveAll();
        var new_path = Path.Combine(Folder, "saved_all.level");
        host.Host.Answer(new_path);
        Assert.True(File.Exists(new_path));
        Assert.Equal(3, host.Savables.Calls.Count);
    }

    [Fact]
    public void An_old_level_editor_file_is_deleted_or_kept_after_a_save()
    {
        var host = LoadedHost(out var path);
        var old_path = Path.ChangeExtension(path, ".level_editor");
        // A .level_editor file beside the level makes each save ask whether to delete it.
        File.WriteAllText(old_path, "{}");

        host.Host.RunMenu("File/Save Level");
        Assert.EndsWith("[yes=Delete, no=Keep]", host.Host.Calls.Last());
        host.Host.Answer("no");
        Assert.True(File.Exists(old_path));

        host.Host.RunMenu("File/Save Level");
        host.Host.Answer("yes");
        Assert.False(File.Exists(old_path));
    }

    [Fact]
    public void Export_selected_sends_the_canonical_path_and_needs_a_project()
    {
        var host = LoadedHost(out _);
        host.Select("crate_1");
        host.Host.RunMenu("File/Export Selected");
        var fbx = Path.Combine(Folder, "export", "..", "crate.fbx");
        host.Host.Answer(fbx);
        // The answer holds "..", so the path sent and logged is the full canonical one with
        // forward slashes.
        var canonical = Path.GetFullPath(fbx).Replace('\\', '/');
        Assert.Equal("SendToEditors LevelEditing.selection:export_to(\"" + canonical + "\")", host.Engine.Calls.Single());
        Assert.Equal("Exported selected units to \"" + canonical + "\".", host.Log.Messages.Single().Text);

        host.Host.RunMenu("File/Export Selected");
        // This answer sends nothing further to the engine.
        host.Host.Answer("a.f");
        Assert.Single(host.Engine.Calls);

        // Without a project, Export Selected opens no dialog.
        var no_project = NewHost(with_project: false);
        no_project.Host.RunMenu("File/Export Selected");
        Assert.Null(no_project.Host.Dialog);
    }
}
