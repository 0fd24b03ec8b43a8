// Stand-in for the host editor: its application services (log, marshalling, saving, data
// locations) and utility code (paths, events), written for this module from its calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Stingray.Foundation.Application
{
    using Stingray.Foundation.Host;
    using Stingray.Foundation.Project;
    using Stingray.Options;
    using Stingray.ViewModel.Attributes;

    public interface IModule
    {
        void Load(ProjectService project_service);
        void Unload();
    }

    public interface ISavable
    {
        bool Save();
        bool SaveAs(string path);
    }

    public interface INeedsSaving
    {
        bool NeedsSaving { get; set; }
    }

    public static class BuildInformation
    {
        public static bool Productized() { return false; }
    }

    public class EventArg<T> : EventArgs
    {
        public EventArg(T arg) { Arg = arg; }

        public T Arg { get; }
    }

    public static class PathUtils
    {
        public static string CanonicalPath(string path) { return Path.GetFullPath(path).Replace('\\', '/'); }
        public static string CombineWithForwardSlashes(params string[] parts) { return Path.Combine(parts).Replace('\\', '/'); }
    }

    public enum LogMessageType { Info, WARNING, Error }

    public class LogService
    {
        public readonly List<(LogMessageType Type, string Text)> Messages = new List<(LogMessageType, string)>();

        public void AddMessage(LogMessageType type, string format, params object[] args)
        {
            Messages.Add((type, args.Length == 0 ? format : string.Format(format, args)));
        }
    }

    public class DataLocatorService
    {
        private readonly string _module_folder;

        public DataLocatorService(string module_folder) { _module_folder = module_folder; }

        public string GetEditorPluginPath(string name) { return PathUtils.CombineWithForwardSlashes(_module_folder, name); }
    }

    public class MarshallingService
    {
        private readonly Dictionary<string, object> _instances = new Dictionary<string, object>();
        public readonly List<string> Calls = new List<string>();

        public void RegisterInstance(object instance) { _instances[RemoteIdentifier.GetName(instance)] = instance; }

        public void EmitEvent(string name, List<object> args)
        {
            Calls.Add(string.Join(" ", new object[] { "EmitEvent", name }.Concat(args ?? new List<object>())));
        }

        /// <summary>Host side: the front end calls a public method of a registered object.</summary>
        public object Invoke(string remote_name, string method, params string[] args)
        {
            var instance = _instances[remote_name];
            return instance.GetType().GetMethod(method).Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);
        }
    }

    public class FileSystemDialogOptions
    {
        public FileSystemDialogOptions(string filter, string title, string overwrite_prompt, bool withEvents)
        {
            Filter = filter;
            Title = title;
            OverwritePrompt = overwrite_prompt;
            WithEvents = withEvents;
        }

        public string Filter { get; }
        public string Title { get; }
        public string OverwritePrompt { get; }
        public bool WithEvents { get; }
    }

    public class SaveResponseStatus
    {
        public SaveResponseStatus(Option<string> result) { Result = result; }

        /// <summary>The saved path, "" where nothing was saved, None where cancelled.</summary>
        public Option<string> Result { get; }

        public bool IsOperationCancelled() { return Result.IsNone; }
    }

    public class SavableDescriptor
    {
        public SavableDescriptor(ISavable savable, string path, Project project)
        {
            Savable = savable;
            Path = path;
        }

        public SavableDescriptor(ISavable savable, string type_name, FileSystemDialogOptions dialog_options)
        {
            Savable = savable;
            DialogOptions = dialog_options;
        }

        public ISavable Savable { get; }
        public string Path { get; }
        public FileSystemDialogOptions DialogOptions { get; }
    }

    public class SaveAllData
    {
        public readonly List<SavableDescriptor> Savables = new List<SavableDescriptor>();
        public readonly List<ISavable> AutoSavables = new List<ISavable>();
    }

    public class SavableService
    {
        private readonly HostService _host_service;
        public readonly List<string> Calls = new List<string>();

        public SavableService(HostService host_service) { _host_service = host_service; }

        public event EventHandler<EventArg<SaveAllData>> RequestSavableForSaveAll;

        public void SaveFile(ISavable savable, bool prompt_save_as, Option<string> save_file_path,
                             Action<SaveResponseStatus> completion_callback, FileSystemDialogOptions save_dialog_options)
        {
            Action<Option<string>> done = result => completion_callback?.Invoke(new SaveResponseStatus(result));
            Action save = () => save_file_path.MatchDo(path => done(Save(savable, path)),
                                                       () => SaveThroughDialog(savable, save_dialog_options, null, done));
            if (!prompt_save_as)
            {
                save();
                return;
            }
            var needs_saving = savable as INeedsSaving;
            if (needs_saving == null || !needs_saving.NeedsSaving)
            {
                done(Option.Some(""));
                return;
            }
            _host_service.OpenMessageBoxDialog("Save", "Save the changes first?",
                new Dictionary<string, object> { { "buttons", new[] { "yes", "no", "cancel" } } },
                (accepted, button) => {
                    if (accepted && button.Value == "yes")
                        save();
                    else
                        done(accepted && button.Value == "no" ? Option.Some("") : new Option<string>());
                });
        }

        public void SaveFileAs(ISavable savable, Action<SaveResponseStatus> completion_callback,
                               FileSystemDialogOptions dialog_options, string[] default_locations)
        {
            SaveThroughDialog(savable, dialog_options, default_locations, result => completion_callback?.Invoke(new SaveResponseStatus(result)));
        }

        /// <summary>Host side: Save All.</summary>
        public void SaveAll()
        {
            var data = new SaveAllData();
            RequestSavableForSaveAll?.Invoke(this, new EventArg<SaveAllData>(data));
            data.AutoSavables.ForEach(savable => Calls.Add("AutoSave " + savable.GetType().Name));
            SaveNext(data.Savables, 0);
        }

        private void SaveNext(List<SavableDescriptor> savables, int index)
        {
            if (index == savables.Count)
                return;
            var descriptor = savables[index];
            Action<Option<string>> next = result => SaveNext(savables, index + 1);
            if (descriptor.Path != null)
                next(Save(descriptor.Savable, descriptor.Path));
            else
                SaveThroughDialog(descriptor.Savable, descriptor.DialogOptions, null, next);
        }

        // The save dialog is a text dialog whose answer is the path.
        private void SaveThroughDialog(ISavable savable, FileSystemDialogOptions options, string[] default_locations, Action<Option<string>> done)
        {
            _host_service.OpenModalTextInputDialog(options.Title + " (" + options.Filter + ")",
                (accepted, path) => done(accepted ? Save(savable, path.Value) : path),
                Option.Some(options.Title), string.Join(";", default_locations ?? new string[0]), null);
        }

        private static Option<string> Save(ISavable savable, string path)
        {
            return Option.Some(savable.SaveAs(path) ? path : "");
        }
    }
}
