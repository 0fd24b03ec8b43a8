/*
 * Exports the current editor selection to an FBX file by formatting a script command with the
 * canonical path, sending it to the editors, then logging that same path.
 */
using System;
using Stingray.Foundation.Application;
using Stingray.Foundation.Engine;
using JetBrains.Annotations;
using Stingray.Foundation.Host;

namespace Stingray.Module.LevelEditor
{
	public class ExportFbx : ISavable, INeedsSaving
	{
		[NotNull]
		public static FileSystemDialogOptions ExportLevelUnitsToDialogOption
		{
			// Each read builds a new options object, so no instance is shared between callers.
			get { return new FileSystemDialogOptions("FBX (*.fbx)", "Selected units to FBX", "Overwrite?", withEvents: true); }
		}

		[NotNull] private readonly EngineService _engine_service;
		[NotNull] private readonly LogService _log_service;

		public ExportFbx([NotNull] EngineService engine_service, [NotNull] LogService log_service)
		{
			_engine_service = engine_service;
			_log_service = log_service;
		}

		public bool SaveAs(string path)
		{
			// A path under four characters returns false before any command is sent or message
			// logged.
			if (path.Length < 4)
				return false;

			var canonical_path = PathUtils.CanonicalPath(path);

			_engine_service.SendToEditors("LevelEditing.selection:export_to(\"{0}\")", canonical_path);
			_log_service.AddMessage(LogMessageType.Info, "Exported selected units to \"{0}\".", canonical_path);
			// True means only that the command was dispatched, not that the engine finished the
			// export.
			return true;
		}

		public bool Save()
		{
			throw new Exception("not used anyway!!");
		}

		/// <summary>
		/// Nothing in this class sets or reads this flag.
		/// </summary>
		public bool NeedsSaving { get; set; }
	}
}
