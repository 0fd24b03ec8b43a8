// Stand-in for the host editor's project, asset, DCC link services and its file utilities,
// written for this module from its calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stingray.Foundation.Project
{
    using Stingray.Foundation.Application;
    using Stingray.Options;

    public record ResourceName(string Name)
    {
        public override string ToString() { return Name; }
    }

    public record ProjectEntry(string Path);

    public class Project
    {
        public Project(string source_directory) { SourceDirectory = source_directory; }

        public string SourceDirectory { get; }

        public string PathToResourceName(string path)
        {
            return Path.ChangeExtension(Path.GetRelativePath(SourceDirectory, path), null).Replace('\\', '/');
        }

        public string ResourceNameToPath(string resource_name, string extension)
        {
            return PathUtils.CombineWithForwardSlashes(SourceDirectory, resource_name + "." + extension);
        }
    }

    public class ProjectService
    {
        /// <summary>Made from a project folder, or with none (null).</summary>
        public ProjectService(string project_folder)
        {
            CurrentProject = project_folder == null ? new Option<Project>() : Option.Some(new Project(PathUtils.CanonicalPath(project_folder)));
        }

        public Option<Project> CurrentProject { get; }

        public IEnumerable<ProjectEntry> AllEntries
        {
            get
            {
                return CurrentProject.Select(project => Directory.EnumerateFiles(project.SourceDirectory, "*", SearchOption.AllDirectories)
                                                                 .Select(path => new ProjectEntry(PathUtils.CanonicalPath(path))))
                                     .GetValueOrDefault(Enumerable.Empty<ProjectEntry>());
            }
        }
    }
}

namespace Stingray.Foundation.Data.Helpers
{
    using Stingray.Foundation.Project;

    public static class FileSystemUtils
    {
        public static IEnumerable<string> GetFilePaths(IEnumerable<ProjectEntry> entries, string extension)
        {
            return entries.Select(entry => entry.Path).Where(path => Path.GetExtension(path) == "." + extension);
        }

        public static void Delete(string path) { File.Delete(path); }
    }
}

namespace Stingray.Foundation.Asset
{
    using Stingray.Foundation.Application;
    using Stingray.Foundation.Project;
    using Stingray.Options;

    public class AssetTypeAction
    {
        public string Label { get; set; }
        public string ObjectId { get; set; }
        public string Method { get; set; }
        public List<string> Args { get; set; }
    }

    public interface IAsset
    {
        string Path { get; }
    }

    public record AssetFile(string Path) : IAsset;

    public class AssetService
    {
        private readonly ProjectService _project_service;
        private readonly MarshallingService _marshalling_service;
        private readonly Dictionary<string, Action<Project, string>> _invokers = new Dictionary<string, Action<Project, string>>();
        private readonly Dictionary<string, AssetTypeAction> _actions = new Dictionary<string, AssetTypeAction>();
        public readonly List<string> Calls = new List<string>();

        public AssetService(ProjectService project_service, MarshallingService marshalling_service)
        {
            _project_service = project_service;
            _marshalling_service = marshalling_service;
        }

        public void RegisterInvoker(string extension, Action<Project, string> invoker) { _invokers[extension] = invoker; }
        public void RegisterAction(string extension, AssetTypeAction action) { _actions[extension] = action; }

        /// <summary>Opens an asset; a relative path is taken from the project's source folder.</summary>
        public void InvokeAsset(string path)
        {
            var project = _project_service.CurrentProject.GetValueOrNull();
            var absolute_path = project == null || Path.IsPathRooted(path) ? path : PathUtils.CombineWithForwardSlashes(project.SourceDirectory, path);
            Action<Project, string> invoker;
            if (_invokers.TryGetValue(Extension(path), out invoker))
                invoker(project, absolute_path);
            else
                Calls.Add("InvokeAsset " + absolute_path);
        }

        public Option<IAsset> LoadAsset(string path) { return File.Exists(path) ? Option.Some<IAsset>(new AssetFile(path)) : new Option<IAsset>(); }

        public bool IsReadOnly(IAsset asset) { return new FileInfo(asset.Path).IsReadOnly; }

        /// <summary>Host side: the asset browser runs the registered action of the asset's extension.</summary>
        public object RunAction(string path)
        {
            var action = _actions[Extension(path)];
            return _marshalling_service.Invoke(action.ObjectId, action.Method, path);
        }

        private static string Extension(string path) { return Path.GetExtension(path).TrimStart('.'); }
    }
}

namespace Stingray.Foundation.DCCLink
{
    public class DCCLinkService
    {
        private readonly List<string> _applications = new List<string>();
        public readonly List<string> Calls = new List<string>();

        public string[] AllowedSendLevelApplications() { return _applications.ToArray(); }

        public void StartEditLevel(string application) { Calls.Add("StartEditLevel " + application); }

        /// <summary>Host side: a DCC application has connected.</summary>
        public void Connect(string application) { _applications.Add(application); }
    }
}
