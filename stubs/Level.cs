// Stand-in for the host editor's level editing service and its edited level: the state the
// module reads and sets, the level file it loads and saves (plain JSON), and a record of what it
// asks the engine to do, written for this module from its calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stingray.Foundation.Level
{
    using Stingray.Foundation.Application;
    using Stingray.Foundation.Project;
    using Stingray.Foundation.Unit;
    using Stingray.Options;
    using Stingray.ViewModel;

    public static class LevelEditingConstantNames
    {
        public const string SelectToolName = "select";
        public const string MoveToolName = "move";
        public const string RotateToolName = "rotate";
        public const string ScaleToolName = "scale";
        public const string PlaceToolName = "place";
        public const string SelectionWindowName = "window";
        public const string SelectionCrossingName = "crossing";
        public const string ReferenceWorldName = "world";
        public const string ReferenceLocalName = "local";
        public const string SnapAbsoluteName = "absolute";
        public const string SnapRelativeName = "relative";
    }

    public enum RunningMode { RUNNING }

    public enum VisibilityType { VISIBLE, HIDDEN }

    public interface ILevelObject
    {
        string Id { get; }
        string TypeDisplayName { get; }
    }

    public abstract class LevelObject : ILevelObject
    {
        public string Id { get; set; }
        public string Layer { get; set; }
        public bool Hidden { get; set; }
        public abstract string TypeDisplayName { get; }

        public override string ToString() { return Id; }
    }

    public class ParticleEffect : LevelObject
    {
        public string Effect { get; set; }
        [JsonIgnore] public override string TypeDisplayName { get { return "ParticleEffect"; } }
    }

    public interface IEditedLevel : INeedsSaving
    {
        ReadOnlyCollection<string> SelectedObjectIds { get; }
        IEnumerable<ILevelObject> AllLevelObjects { get; }
        List<string> Layers { get; }
        bool ShowGridAtOrigin { get; }
        bool AreGizmosVisible { get; }
        IEnumerable<string> GetLevelObjectIds();
        Option<ILevelObject> GetObjectById(string id);
        VisibilityType GetObjectGlobalVisibility(string id);
        void PerformSetObjectsVisibility(ReadOnlyCollection<string> ids, bool visible);
        void PerformToggleObjectsVisibility(ReadOnlyCollection<string> ids);
        void PerformMoveObjectsToLayerCommand(ReadOnlyCollection<string> ids, string layer);
        void PerformAddNewLayerCommand(ReadOnlyCollection<string> ids);
        void PerformSetShowGridAtOriginCommand(bool show);
        void PerformSetAreGizmosVisibleCommand(bool visible);
    }

    /// <summary>The edited level, as its level file holds it.</summary>
    public class Level : IEditedLevel
    {
        internal List<string> Calls = new List<string>();

        public static string GetOldCorrespondingLevelEditorFile(string path) { return Path.ChangeExtension(path, ".level_editor"); }

        public List<string> Layers { get; set; } = new List<string> { "Default" };
        public bool ShowGridAtOrigin { get; set; } = true;
        [JsonPropertyName("gizmos_visible")] public bool AreGizmosVisible { get; set; } = true;
        public List<LevelUnit> Units { get; set; } = new List<LevelUnit>();
        public List<ParticleEffect> ParticleEffects { get; set; } = new List<ParticleEffect>();

        [JsonIgnore] public bool NeedsSaving { get; set; }
        [JsonIgnore] public ReadOnlyCollection<string> SelectedObjectIds { get; internal set; } = Make.ReadOnlyCollection.Empty<string>();
        [JsonIgnore] public IEnumerable<ILevelObject> AllLevelObjects { get { return Objects; } }

        private IEnumerable<LevelObject> Objects { get { return Units.Concat<LevelObject>(ParticleEffects); } }

        public IEnumerable<string> GetLevelObjectIds() { return Objects.Select(level_object => level_object.Id); }

        public Option<ILevelObject> GetObjectById(string id)
        {
            var found = Objects.FirstOrDefault(level_object => level_object.Id == id);
            return found == null ? new Option<ILevelObject>() : Option.Some<ILevelObject>(found);
        }

        public VisibilityType GetObjectGlobalVisibility(string id)
        {
            return Objects.First(level_object => level_object.Id == id).Hidden ? VisibilityType.HIDDEN : VisibilityType.VISIBLE;
        }

        public void PerformSetObjectsVisibility(ReadOnlyCollection<string> ids, bool visible)
        {
            Perform("PerformSetObjectsVisibility " + visible, ids, level_object => level_object.Hidden = !visible);
        }

        public void PerformToggleObjectsVisibility(ReadOnlyCollection<string> ids)
        {
            Perform("PerformToggleObjectsVisibility", ids, level_object => level_object.Hidden = !level_object.Hidden);
        }

        public void PerformMoveObjectsToLayerCommand(ReadOnlyCollection<string> ids, string layer)
        {
            Perform("PerformMoveObjectsToLayerCommand " + layer, ids, level_object => level_object.Layer = layer);
        }

        public void PerformAddNewLayerCommand(ReadOnlyCollection<string> ids)
        {
            var layer = Enumerable.Range(1, int.MaxValue).Select(n => "Layer " + n).First(name => !Layers.Contains(name));
            Layers.Add(layer);
            Perform("PerformAddNewLayerCommand " + layer, ids, level_object => level_object.Layer = layer);
        }

        public void PerformSetShowGridAtOriginCommand(bool show)
        {
            ShowGridAtOrigin = show;
            Record("PerformSetShowGridAtOriginCommand " + show);
        }

        public void PerformSetAreGizmosVisibleCommand(bool visible)
        {
            AreGizmosVisible = visible;
            Record("PerformSetAreGizmosVisibleCommand " + visible);
        }

        private void Perform(string call, IEnumerable<string> ids, Action<LevelObject> change)
        {
            Objects.Where(level_object => ids.Contains(level_object.Id)).ForEach(change);
            Record(string.Join(" ", new[] { call }.Concat(ids)));
        }

        private void Record(string call)
        {
            NeedsSaving = true;
            Calls.Add(call);
        }
    }

    public class LevelEditingService : ObservableObject, ISavable, INeedsSaving
    {
        public const string LevelFileExtension = "level";
        public static readonly FileSystemDialogOptions OpenSaveDialogOptions = new FileSystemDialogOptions("Level (*.level)", "Save Level", "Overwrite?", withEvents: false);
        public static readonly string[] DefaultSaveAsLocations = { "levels" };

        private static readonly JsonSerializerOptions LevelFileOptions = new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };

        private bool _is_testing_level;
        public readonly List<string> Calls = new List<string>();

        public event EventHandler<EventArg<Option<IEditedLevel>>> CurrentLevelChanged;
        public event EventHandler<EventArg<string>> PostSaveLevel;
        public event EventHandler<EventArg<ReadOnlyCollection<string>>> SelectionChanged;

        public bool IsLoadingLevel { get; set => Set(ref field, value); }
        public bool SnapGlobal { get; set => Set(ref field, value); }
        public bool SnapToPoint { get; set => Set(ref field, value); }
        public bool SnapToSurface { get; set => Set(ref field, value); }
        public bool SnapToGrid { get; set => Set(ref field, value); }
        public bool SnapToRotationGrid { get; set => Set(ref field, value); }
        public bool IsSubObjectModeActive { get; set => Set(ref field, value); }
        public string SelectedToolName { get; set => Set(ref field, value); } = LevelEditingConstantNames.SelectToolName;
        public string SelectionModeName { get; set => Set(ref field, value); } = LevelEditingConstantNames.SelectionWindowName;
        public string CoordReferenceSystemTranslationName { get; set => Set(ref field, value); } = LevelEditingConstantNames.ReferenceWorldName;
        public string CoordReferenceSystemRotationName { get; set => Set(ref field, value); } = LevelEditingConstantNames.ReferenceWorldName;
        public string SnapModeName { get; set => Set(ref field, value); } = LevelEditingConstantNames.SnapAbsoluteName;
        public double GridSize { get; set => Set(ref field, value); } = 100;
        public double GridStepSize { get; set => Set(ref field, value); } = 1;
        public double GridRotationStepSize { get; set => Set(ref field, value); } = 45;

        public Option<IEditedLevel> EditedLevel { get; private set; }
        public Option<string> SaveFilePath { get; private set; }

        public bool NeedsSaving
        {
            get { return EditedLevel.Select(level => level.NeedsSaving).GetValueOrDefault(false); }
            set { EditedLevel.Do(level => level.NeedsSaving = value); }
        }

        public void CreateNewLevel()
        {
            Calls.Add("CreateNewLevel");
            SetLevel(new Level(), new Option<string>());
        }

        public void LoadLevel(string path)
        {
            IsLoadingLevel = true;
            Level level;
            try
            {
                level = JsonSerializer.Deserialize<Level>(File.ReadAllText(path), LevelFileOptions);
            }
            finally
            {
                IsLoadingLevel = false;
            }
            Calls.Add("LoadLevel " + path);
            SetLevel(level, Option.Some(path));
        }

        public bool IsLevelEditorFile(string path) { return Path.GetExtension(path) == "." + LevelFileExtension; }

        public bool Save() { return SaveAs(SaveFilePath.Value); }

        public bool SaveAs(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize((Level)EditedLevel.Value, LevelFileOptions));
            Calls.Add("SaveAs " + path);
            SaveFilePath = Option.Some(path);
            NeedsSaving = false;
            PostSaveLevel?.Invoke(this, new EventArg<string>(path));
            return true;
        }

        private void SetLevel(Level level, Option<string> path)
        {
            level.Calls = Calls;
            EditedLevel = Option.Some<IEditedLevel>(level);
            SaveFilePath = path;
            CurrentLevelChanged?.Invoke(this, new EventArg<Option<IEditedLevel>>(EditedLevel));
        }

        // The object editing service's selection, as ids of the level's objects.
        internal void SetSelection(ReadOnlyCollection<string> ids)
        {
            EditedLevel.Do(level => ((Level)level).SelectedObjectIds = ids);
            SelectionChanged?.Invoke(this, new EventArg<ReadOnlyCollection<string>>(ids));
        }

        public void SpawnEntity(string name, ResourceName resource_name) { Calls.Add("SpawnEntity " + name + " " + resource_name); }
        public void DeleteLevelSelectedObjects() { Calls.Add("DeleteLevelSelectedObjects"); }
        public void CloneSelection() { Calls.Add("CloneSelection"); }
        public void CopySelectedLevelObjects() { Calls.Add("CopySelectedLevelObjects"); }
        public void CutSelectedLevelObjects() { Calls.Add("CutSelectedLevelObjects"); }
        public void PasteFromClipboard(bool flag) { Calls.Add("PasteFromClipboard " + flag); }
        public void FrameLevelObjectsInFocusedViewport(IEnumerable<string> ids) { Calls.Add(string.Join(" ", new[] { "FrameLevelObjectsInFocusedViewport" }.Concat(ids))); }
        public void BakeReflectionProbes() { Calls.Add("BakeReflectionProbes"); }
        public void ClearReflectionProbes() { Calls.Add("ClearReflectionProbes"); }
        public void SelectElement(string element) { Calls.Add("SelectElement " + element); }
        public bool IsTestingLevel() { return _is_testing_level; }

        public void TestLevel(IEditedLevel level, RunningMode mode, string args)
        {
            _is_testing_level = true;
            Calls.Add("TestLevel " + mode + " " + SaveFilePath);
        }

        public void StopTesting(string args)
        {
            _is_testing_level = false;
            Calls.Add("StopTesting");
        }
    }
}
