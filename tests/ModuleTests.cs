/*
 * Tests module entry points that bypass the main menu: the asset action that spawns an entity, the
 * unit explorer that narrows the property editor to picked components, and the focused-viewport
 * change notification. Each test uses a host from HostTest and checks the services' call logs or
 * the raised event.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Stingray.Module.LevelEditor;
using Xunit;

public class ModuleTests : HostTest
{
    [Fact]
    public void Spawn_entity_action_spawns_by_name_and_resource_path_and_refuses_an_empty_path()
    {
        var host = NewHost();
        // The asset path gives the entity name (lamp) and the resource path without its extension.
        host.Assets.RunAction("entities/lights/lamp.entity");
        Assert.Equal("SpawnEntity lamp entities/lights/lamp", host.LevelEditing.Calls.Single());
        // A path of only whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => host.Marshalling.Invoke("Stingray.Module.LevelEditor", "SpawnEntityAsset", " "));
    }

    [Fact]
    public void Unit_explorer_scopes_the_property_editor_to_the_picked_components()
    {
        var host = LoadedHost(out _);
        host.Select("crate_1");
        var explorer = (UnitExplorerViewModel)host.UnitEditing.CreateObjectExplorer(host.ObjectEditing.SelectedObjects);
        var descriptor = explorer.CustomEditorDescriptor;
        // Every script, stylesheet and page of the custom editor must exist on disk.
        Assert.All(descriptor.ControllerFiles.Concat(descriptor.CssFiles).Append(descriptor.Html), path => Assert.True(File.Exists(path), path));
        Assert.EndsWith("level_editor/css/unit-explorer.css", descriptor.CssFiles.Single());

        // Without sub-object mode, only the property scope changes. With it on, picking a single
        // component also selects that element. Two components select nothing, and an empty pick
        // scopes back to the unit itself.
        explorer.EditComponents(new() { "mesh" });
        host.LevelEditing.IsSubObjectModeActive = true;
        explorer.EditComponents(new() { "light" });
        explorer.EditComponents(new() { "mesh", "light" });
        explorer.EditComponents(new());
        Assert.Equal(new[] { "crate_1 -> mesh", "crate_1 -> light", "crate_1 -> mesh light", "crate_1 -> crate_1" },
                     host.ObjectEditing.Calls.Select(call => call.Substring("PerformChangePropertyScopeCommand ".Length)));
        Assert.Equal("SelectElement crate_1/light", host.LevelEditing.Calls.Single());

        // Ground has no components and smoke_1 is a particle effect, so neither gets an explorer.
        host.Select("ground");
        Assert.Null(host.UnitEditing.CreateObjectExplorer(host.ObjectEditing.SelectedObjects));
        host.Select("smoke_1");
        Assert.Null(host.UnitEditing.CreateObjectExplorer(host.ObjectEditing.SelectedObjects));
    }

    [Fact]
    public void Focusing_a_viewport_raises_the_module_focused_viewport_change()
    {
        var host = NewHost();
        PropertyChangedEventArgs raised = null;
        host.Module.PropertyChanged += (sender, e) => raised = e;
        // The numbered viewport name counts from 1 while ViewportId counts from 0, so
        // level_viewport_3 is index 2.
        host.Viewports.Focus("level_viewport_3");
        Assert.Equal("FocusedViewportId", raised.PropertyName);
        Assert.Equal(LevelEditorHost.ViewportId(2), host.Module.FocusedViewportId.Value);
    }
}
