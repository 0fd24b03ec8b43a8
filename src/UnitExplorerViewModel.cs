/*
 * Backs a unit explorer panel in the level editor. It points a custom HTML, JS and CSS editor at
 * files in the level editor plugin folder. When components are chosen in that panel, it narrows
 * the property editing scope of the current unit to them, and in sub-object mode it also selects
 * the matching scene element.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Stingray.Foundation.Application;
using Stingray.Foundation.Level;
using Stingray.Foundation.ObjectEditing;
using Stingray.Options;
using Stingray.ViewModel;
using JetBrains.Annotations;

namespace Stingray.Module.LevelEditor
{
	public class UnitExplorerViewModel : ObservableObject, IObjectExplorerViewModel
	{
		[CanBeNull] private readonly UnitViewModel _unit_view_model;
		[NotNull] private readonly ObjectEditingService _object_editing_service;
		[NotNull] private readonly LevelEditingService _level_editing_service;

		public CustomEditorDescriptor CustomEditorDescriptor { get; set; }

		public bool BelowPropertyEditor { get { return false;	} }
        public bool HasSeparatePanel { get { return true; } }
        public UnitViewModel CurrentUnitViewModel { get { return _unit_view_model; } }

		public UnitExplorerViewModel([NotNull] DataLocatorService locator_service,
			[NotNull] ObjectEditingService object_editing_service,
			[NotNull] LevelEditingService level_editing_service, [NotNull] UnitViewModel unit_view_model)
		{
			_object_editing_service = object_editing_service;
			_unit_view_model = unit_view_model;
			_level_editing_service = level_editing_service;

			var editor_path = locator_service.GetEditorPluginPath("level_editor");

			// The page, its controller script and its stylesheet all resolve under the same plugin
			// folder, with the stylesheet one level deeper in css.
			CustomEditorDescriptor = new CustomEditorDescriptor(PathUtils.CombineWithForwardSlashes(editor_path, "unit-explorer.html"));
			CustomEditorDescriptor.ControllerFiles.Add(PathUtils.CombineWithForwardSlashes(editor_path, "unit-explorer.js"));
			CustomEditorDescriptor.CssFiles.Add(PathUtils.CombineWithForwardSlashes(editor_path, "css", "unit-explorer.css"));
		}

		public void EditComponents(List<object> components)
		{
			// The old scope is the unit itself, and an empty list makes the unit the new scope
			// again rather than leaving nothing to edit.
			_object_editing_service.PerformChangePropertyScopeCommand(Make.ReadOnlyCollection.Of<object>(CurrentUnitViewModel),
				components.Count > 0 ? components.ToReadOnlyList() : Make.ReadOnlyCollection.Of<object>(CurrentUnitViewModel));

			// Scene selection follows only a single picked component, because one element is
			// selected for it.
			if (components.Count == 1 && _level_editing_service.IsSubObjectModeActive)
				CurrentUnitViewModel.GetComponentSceneElement(components[0])
					.Do(element => _level_editing_service.SelectElement(element));
		}

		/// <summary>
		/// The explorer holds only readonly references, so save, property edit and end
		/// notifications need no handling here.
		/// </summary>
		public void OnEditedModelsSaved(ReadOnlyCollection<object> edited_models)
		{ }

		public void PropertyEdited(ReadOnlyCollection<object> objects, ReadOnlyCollection<string> property_paths)
		{ }

		public void EndEditing()
		{ }
	}
}
