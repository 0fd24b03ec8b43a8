// Stand-in for the host editor's engine services and its viewports: not an engine, only the
// state the module reads and a record of what it asks the engine to do, written for this
// module from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stingray.Foundation.Engine
{
    using Stingray.Foundation.Camera;
    using Stingray.Foundation.Connection;
    using Stingray.Options;
    using Stingray.ViewModel;

    public interface IEngine
    {
        EnginePlatform Platform { get; }
    }

    public record EnginePlatform(bool IsRemote);

    public class EditorEngineInstance : IEngine
    {
        public EnginePlatform Platform { get; } = new EnginePlatform(false);
    }

    /// <summary>Removes a handler from its list when disposed.</summary>
    internal sealed class HandlerHandle : IDisposable
    {
        private readonly Action _remove;

        private HandlerHandle(Action remove) { _remove = remove; }

        public void Dispose() { _remove(); }

        public static IDisposable Add<T>(List<T> handlers, T handler)
        {
            handlers.Add(handler);
            return new HandlerHandle(() => handlers.Remove(handler));
        }
    }

    public class EngineService
    {
        private readonly List<Action<IEngine>> _startup_handlers = new List<Action<IEngine>>();
        private readonly List<Action<IEngine>> _shutdown_handlers = new List<Action<IEngine>>();
        private readonly List<(string Type, Action<IEngine, Dictionary<string, object>, Option<byte[]>> Handler)> _message_handlers =
            new List<(string, Action<IEngine, Dictionary<string, object>, Option<byte[]>>)>();

        public readonly List<string> Calls = new List<string>();
        public readonly List<RemoteEngine> RemoteEngines = new List<RemoteEngine>();

        public IEngine EditorEngine { get; private set; }

        public IDisposable AddEngineStartupHandler(Action<IEngine> handler) { return HandlerHandle.Add(_startup_handlers, handler); }
        public IDisposable AddEngineShutdownHandler(Action<IEngine> handler) { return HandlerHandle.Add(_shutdown_handlers, handler); }

        public IDisposable AddEditorEngineMessageHandler(string type, Action<IEngine, Dictionary<string, object>> handler)
        {
            return AddEditorEngineMessageHandler(type, (engine, message, binary) => handler(engine, message));
        }

        public IDisposable AddEditorEngineMessageHandler(string type, Action<IEngine, Dictionary<string, object>, Option<byte[]>> handler)
        {
            return HandlerHandle.Add(_message_handlers, (type, handler));
        }

        public void RestartEditorEngine()
        {
            Calls.Add("RestartEditorEngine");
            ShutdownEditorEngine();
            StartEditorEngine();
        }

        public void TerminateEditorEngine()
        {
            Calls.Add("TerminateEditorEngine");
            ShutdownEditorEngine();
        }

        public void RunProject() { Calls.Add("RunProject"); }

        public void SendToEditors(string format, params object[] args) { Calls.Add("SendToEditors " + string.Format(format, args)); }

        public void StartRemoteEngine(Guid id) { SetRunning(id, true, "StartRemoteEngine "); }
        public void StopRemoteEngine(Guid id) { SetRunning(id, false, "StopRemoteEngine "); }

        private void SetRunning(Guid id, bool running, string call)
        {
            var device = RemoteEngines.First(engine => engine.Target.Id == id);
            device.IsRunning = running;
            Calls.Add(call + device.Target.Name);
        }

        private void ShutdownEditorEngine()
        {
            if (EditorEngine == null)
                return;
            _shutdown_handlers.ToList().ForEach(handler => handler(EditorEngine));
            EditorEngine = null;
        }

        /// <summary>Host side: the editor engine has started.</summary>
        public void StartEditorEngine()
        {
            EditorEngine = new EditorEngineInstance();
            _startup_handlers.ToList().ForEach(handler => handler(EditorEngine));
        }

        /// <summary>Host side: a device has been added in the connections view.</summary>
        public RemoteEngine AddDevice(string name)
        {
            var device = new RemoteEngine(new Target(Guid.NewGuid(), name));
            RemoteEngines.Add(device);
            return device;
        }

        /// <summary>Host side: the editor engine sends a message to the editor.</summary>
        public void SendEditorMessage(string type, Dictionary<string, object> message)
        {
            _message_handlers.Where(entry => entry.Type == type).ToList()
                .ForEach(entry => entry.Handler(EditorEngine, message, new Option<byte[]>()));
        }
    }

    public record VisualizationMode(string Category, string DisplayName, string ResourceName);

    public class ViewportSettings
    {
        private readonly HashSet<string> _visible_perfhuds = new HashSet<string>();

        public ViewportSettings(string name) { Name = name; }

        public string Name { get; }
        public bool IsGridVisible { get; private set; } = true;
        public bool AreGizmosVisible { get; private set; } = true;

        public bool IsPerfhudVisible(string perf_hud) { return _visible_perfhuds.Contains(perf_hud); }
        public void ToggleGridVisibility() { IsGridVisible = !IsGridVisible; }
        public void ToggleGizmoVisibility() { AreGizmosVisible = !AreGizmosVisible; }

        public void TogglePerfhudVisibility(string perf_hud)
        {
            if (!_visible_perfhuds.Remove(perf_hud))
                _visible_perfhuds.Add(perf_hud);
        }
    }

    public class EngineViewportService : ObservableObject
    {
        public static readonly string[] AllLevelViewportNames = { "level_viewport_1", "level_viewport_2", "level_viewport_3", "level_viewport_4" };

        private readonly Dictionary<Guid, ViewportSettings> _viewports = new Dictionary<Guid, ViewportSettings>();
        public readonly List<string> Calls = new List<string>();
        public readonly Dictionary<string, VisualizationMode> AllVisualizationModes = new Dictionary<string, VisualizationMode>();
        public readonly List<IEditorCamera> AllEditorCameras = new List<IEditorCamera>();

        public Option<Guid> FocusedViewportId { get; private set => Set(ref field, value); }

        public Option<ViewportSettings> GetViewportSettingsFromId(Guid id)
        {
            ViewportSettings settings;
            return _viewports.TryGetValue(id, out settings) ? Option.Some(settings) : new Option<ViewportSettings>();
        }

        public Option<string> GetViewportNameFromId(Guid id) { return GetViewportSettingsFromId(id).Select(settings => settings.Name); }

        public void SetVisualizationModeForViewport(string viewport_name, string resource_name)
        {
            Calls.Add("SetVisualizationModeForViewport " + viewport_name + " \"" + resource_name + "\"");
        }

        public void SetActiveCamera(string viewport_name, IEditorCamera camera)
        {
            Calls.Add("SetActiveCamera " + viewport_name + " " + camera.DisplayName);
        }

        /// <summary>Host side: the editor's viewports, modes and cameras.</summary>
        public void AddViewport(Guid id, string name) { _viewports.Add(id, new ViewportSettings(name)); }
        public void AddVisualizationMode(string category, string display_name, string resource_name) { AllVisualizationModes[display_name] = new VisualizationMode(category, display_name, resource_name); }
        public void AddCamera(CameraType type, string name, string display_name) { AllEditorCameras.Add(new EditorCamera(type, name, display_name)); }
        public void Focus(string viewport_name) { FocusedViewportId = Option.Some(_viewports.First(pair => pair.Value.Name == viewport_name).Key); }
    }
}

namespace Stingray.Foundation.Connection
{
    using Stingray.Foundation.Engine;

    public record Target(Guid Id, string Name);

    public class RemoteEngine : IEngine
    {
        public RemoteEngine(Target target) { Target = target; }

        public EnginePlatform Platform { get; } = new EnginePlatform(true);
        public Target Target { get; }
        public bool IsRunning { get; set; }
    }
}

namespace Stingray.Foundation.Camera
{
    public enum CameraType { DEFAULT, LEVEL }

    public interface IEditorCamera
    {
        CameraType Type { get; }
        string Name { get; }
        string DisplayName { get; }
    }

    /// <summary>A default camera's Name is its viewport's name; a level camera's is its own.</summary>
    public record EditorCamera(CameraType Type, string Name, string DisplayName) : IEditorCamera;
}
