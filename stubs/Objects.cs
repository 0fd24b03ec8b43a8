// Stand-in for the host editor's object services: units, the property editor's selection and
// scope, the object creator and the object explorers, written for this module from its calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace Stingray.Foundation.Unit
{
    using Stingray.Foundation.Level;
    using Stingray.Foundation.ObjectEditing;
    using Stingray.Options;

    public interface IUnit : ILevelObject
    {
        string Type { get; }
    }

    public class LevelUnit : LevelObject, IUnit
    {
        public string Type { get; set; }
        public List<string> Components { get; set; } = new List<string>();
        public string Terrain { get; set; }
        [JsonIgnore] public override string TypeDisplayName { get { return "Unit"; } }
    }

    public record UnitResource(Option<string> Terrain);

    public class UnitEditingService
    {
        private readonly List<Func<ReadOnlyCollection<object>, IObjectExplorerViewModel>> _creators =
            new List<Func<ReadOnlyCollection<object>, IObjectExplorerViewModel>>();

        public void RegisterUnitObjectExplorerCreator(Func<ReadOnlyCollection<object>, IObjectExplorerViewModel> creator) { _creators.Add(creator); }

        /// <summary>Host side: the explorer for the selected objects, as the property editor holds them.</summary>
        public IObjectExplorerViewModel CreateObjectExplorer(IEnumerable<object> selected_objects)
        {
            var edited = selected_objects.Select(selected => selected is LevelUnit unit ? new UnitViewModel(unit) : selected).ToReadOnlyList();
            return edited.Count == 0 ? null : _creators.Select(creator => creator(edited)).FirstOrDefault(explorer => explorer != null);
        }
    }
}

namespace Stingray.Foundation.ObjectEditing
{
    using Stingray.Foundation.Level;
    using Stingray.Foundation.Unit;
    using Stingray.Options;

    public interface IObjectExplorerViewModel
    {
        CustomEditorDescriptor CustomEditorDescriptor { get; }
        bool BelowPropertyEditor { get; }
        bool HasSeparatePanel { get; }
        void OnEditedModelsSaved(ReadOnlyCollection<object> edited_models);
        void PropertyEdited(ReadOnlyCollection<object> objects, ReadOnlyCollection<string> property_paths);
        void EndEditing();
    }

    public class CustomEditorDescriptor
    {
        public CustomEditorDescriptor(string html) { Html = html; }

        public string Html { get; }
        public List<string> ControllerFiles { get; } = new List<string>();
        public List<string> CssFiles { get; } = new List<string>();
    }

    /// <summary>The property editor's model of one unit.</summary>
    public class UnitViewModel
    {
        private readonly LevelUnit _unit;

        public UnitViewModel(LevelUnit unit) { _unit = unit; }

        public Option<UnitResource> Resource
        {
            get { return Option.Some(new UnitResource(_unit.Terrain == null ? new Option<string>() : Option.Some(_unit.Terrain))); }
        }

        public List<string> Components { get { return _unit.Components; } }

        public Option<string> GetComponentSceneElement(object component)
        {
            var name = component as string;
            return name != null && Components.Contains(name) ? Option.Some(_unit.Id + "/" + name) : new Option<string>();
        }

        public override string ToString() { return _unit.Id; }
    }

    public class ObjectEditingService
    {
        private readonly LevelEditingService _level_editing_service;
        public readonly List<string> Calls = new List<string>();

        public ObjectEditingService(LevelEditingService level_editing_service)
        {
            _level_editing_service = level_editing_service;
            // A new or loaded level starts with nothing selected.
            level_editing_service.CurrentLevelChanged += (sender, e) => PerformSetSelectionCommand(Make.ReadOnlyCollection.Empty<object>());
        }

        public ReadOnlyCollection<object> SelectedObjects { get; private set; } = Make.ReadOnlyCollection.Empty<object>();

        public void PerformSetSelectionCommand(ReadOnlyCollection<object> objects)
        {
            SelectedObjects = objects;
            _level_editing_service.SetSelection(objects.OfType<ILevelObject>().Select(level_object => level_object.Id).ToReadOnlyList());
        }

        public void PerformChangePropertyScopeCommand(ReadOnlyCollection<object> objects, ReadOnlyCollection<object> scope)
        {
            Calls.Add("PerformChangePropertyScopeCommand " + string.Join(" ", objects) + " -> " + string.Join(" ", scope));
        }
    }

    public class ObjectCreatorService
    {
        /// <summary>The item picked in the object creator; the host sets it.</summary>
        public object SelectedItem { get; set; }

        public void ClearSelection() { SelectedItem = null; }
    }
}
