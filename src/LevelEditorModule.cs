/*
 * Wires level editing into the host editor. The constructor registers the File, Edit and Window
 * menus, the viewport context-menu entries, an invoker for level assets, an entity spawn action
 * and a unit explorer factory, and it listens for focused-viewport changes. Load subscribes to
 * level, save-all and engine events and keeps the engine handler disposables, and Unload disposes
 * them and removes the same subscriptions, so the two calls are expected to alternate. Menu
 * handlers mostly forward to the level editing service. Engine messages build context menus on
 * demand from the current level and viewport state. Level, selection and snapping events keep the
 * menu enabled and check states current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Annotations;
using Stingray.Foundation.Application;
using Stingray.Foundation.Asset;
using Stingray.Foundation.Camera;
using Stingray.Foundation.Connection;
using Stingray.Foundation.Data.Helpers;
using Stingray.Foundation.DCCLink;
using Stingray.Foundation.Engine;
using Stingray.Foundation.Host;
using Stingray.Foundation.Level;
using Stingray.Foundation.ObjectEditing;
using Stingray.Foundation.Project;
using Stingray.Foundation.Unit;
using Stingray.Json;
using Stingray.Options;
using Stingray.ViewModel;
using Stingray.ViewModel.Attributes;

namespace Stingray.Module.LevelEditor
{
    /// <summary>
    /// The constructor passes RemoteIdentifier.GetName(this) as the object id of the entity spawn
    /// action, together with the name of SpawnEntityAsset, so that action is addressed through this
    /// identity.
    /// </summary>
    [RemoteIdentifier("Stingray.Module.LevelEditor")]
    public class LevelEditorModule : ObservableObject, IModule
    {
        /// <summary>
        /// The constructor sets every service reference once and never reassigns it. Because of the
        /// [NotNull] contract, the handlers below dereference these fields without null checks.
        /// </summary>
        [NotNull] private readonly LevelEditingService   _level_editing_service;
        [NotNull] private readonly EngineService         _engine_service;
        [NotNull] private readonly HostService           _host_service;
        [NotNull] private readonly LogService            _log_service;
        [NotNull] private readonly ObjectCreatorService  _object_creator_service;
        [NotNull] private readonly ObjectEditingService  _object_editing_service;
        [NotNull] private readonly AssetService          _asset_service;
        [NotNull] private readonly EngineViewportService _engine_viewport_service;
        [NotNull] private readonly SavableService        _savable_service;
        [NotNull] private readonly ProjectService        _project_service;
        [NotNull] private readonly MarshallingService    _marshalling_service;
        [NotNull] private readonly DataLocatorService    _data_locator_service;
        [NotNull] private readonly DCCLinkService        _dcc_link_service;
        /// <summary>
        /// Shares the level, host and log services with this module; the four Show* methods at the
        /// end of the class forward to it.
        /// </summary>
        [NotNull] private readonly ViewportToolbar       _viewport_toolbar;
        /// <summary>
        /// Holds the disposables returned by the engine handler registrations made in Load. It
        /// starts as an empty collection, so calling Unload before Load disposes nothing.
        /// </summary>
        [NotNull] private ReadOnlyCollection<IDisposable> _engine_event_handlers;
        /// <summary>
        /// Viewport context-menu entries keyed by item id. AddOpenToContextMenu passes each key as
        /// the menu item id, and HandleObjectOperation switches on that id, so a key is also the
        /// operation's name. Dictionary.Add throws on a duplicate key, so each id can be registered
        /// only once until it is unregistered.
        /// </summary>
        [NotNull] private readonly Dictionary<string, ContextMenuItem> _registered_context_menus;

        // ---------------------------------------------------------------------
        public Option<Guid> FocusedViewportId
        {
            // Has no backing field of its own; OnViewPortServicePropertyChanged raises this
            // property's change notification when the viewport service reports a new focused
            // viewport.
            get { return _engine_viewport_service.FocusedViewportId; }
        }

        // ---------------------------------------------------------------------
        public LevelEditorModule([NotNull] LevelEditingService level_editing_service,
                                 [NotNull] EngineService       engine_service,
                                 [NotNull] HostService         host_service,
                                 [NotNull] LogService          log_service,
                                 [NotNull] ObjectCreatorService object_creator_service,
                                 [NotNull] ObjectEditingService object_editing_service,
                                 [NotNull] AssetService        asset_service,
                                 [NotNull] EngineViewportService engine_viewport_service,
                                 [NotNull] SavableService      savable_service,
                                 [NotNull] ProjectService      project_service,
                                 [NotNull] MarshallingService  marshalling_service,
                                 [NotNull] DataLocatorService  data_locator_service,
                                 [NotNull] UnitEditingService  unit_editing_service,
                                 [NotNull] DCCLinkService      dcc_link_service)
        {
            // Must exist before the RegisterViewportContextMenu calls further down, which add to
            // it.
            _registered_context_menus = new Dictionary<string, ContextMenuItem>();

            // Only these services are kept. unit_editing_service is used once during construction
            // and is not stored.
            _level_editing_service  = level_editing_service;
            _engine_service         = engine_service;
            _host_service           = host_service;
            _log_service            = log_service;
            _object_creator_service = object_creator_service;
            _object_editing_service = object_editing_service;
            _asset_service          = asset_service;
            _engine_viewport_service= engine_viewport_service;
            _savable_service        = savable_service;
            _project_service        = project_service;
            _marshalling_service    = marshalling_service;
            _data_locator_service   = data_locator_service;
            _dcc_link_service       = dcc_link_service;

            // Registration happens at construction rather than in Load, so it does not depend on
            // the Load and Unload cycle.
            marshalling_service.RegisterInstance(this);

            // The toolbar is created once and serves the grid and rotation option menus for the
            // whole lifetime of the module.
            _viewport_toolbar = new ViewportToolbar(_level_editing_service, _host_service, _log_service);

            // The factory returns null for objects it does not handle; see
            // CreateUnitViewModelExplorer for the rules.
            unit_editing_service.RegisterUnitObjectExplorerCreator(CreateUnitViewModelExplorer);

            // Menus in add order
            RegisterMenu(host_service);

            // Right click menu entries
            RegisterViewportContextMenu("FindAssetInBrowser", new ContextMenuItem { label = "Find Selected Asset in Browser", callback = HandleObjectOperation });
            // Both entries share HandleObjectOperation, which tells them apart by the key passed
            // back as the item id. The keys "FindAssetInBrowser" and "Open" must stay identical to
            // the case labels there, or clicks do nothing.
            RegisterViewportContextMenu("Open", new ContextMenuItem { label = "Open Selected in Unit Editor", callback = HandleObjectOperation });

            // Engine events
            _engine_event_handlers = Make.ReadOnlyCollection.Empty<IDisposable>();

            // The asset service calls this with the project and the absolute path of a "level"
            // asset. The handler also checks IsLevelEditorFile before acting on the path.
            asset_service.RegisterInvoker("level", HandleLevelAssetInvocation);
            // The action names SpawnEntityAsset through ReflectionUtils, so renaming the method
            // keeps the registration in step; the lambda only names the method. Args declares a
            // single "path" argument, matching the method's single string parameter.
            asset_service.RegisterAction("entity", new AssetTypeAction {
                Label = "Spawn Entity",
                ObjectId = RemoteIdentifier.GetName(this),
                Method = ReflectionUtils.GetMemberName<LevelEditorModule>(x => x.SpawnEntityAsset(null)),
                Args = new List<string> { "path" },
            });

            // Subscribed in the constructor rather than in Load, so focus notifications are
            // relayed even before Load and after Unload.
            engine_viewport_service.PropertyChanged += OnViewPortServicePropertyChanged;
        }

        // ---------------------------------------------------------------------
        [NotNull] [UsedImplicitly]
        private static readonly string FocusedViewportIdPropertyName = ReflectionUtils.GetMemberName((EngineViewportService x) => x.FocusedViewportId);

        /// <summary>
        /// Compares the changed name with the name computed once in the static field above, then
        /// raises this module's own FocusedViewportId change. Bindings to the module therefore see
        /// focus switches made in the viewport service.
        /// </summary>
        private void OnViewPortServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == FocusedViewportIdPropertyName)
            {
                RaisePropertyChanged(() => FocusedViewportId);
            }
        }

        /// <summary>
        /// Each subscription made here has a matching removal in Unload. The stored engine handler
        /// collection is replaced, not appended to.
        /// </summary>
        public void Load(ProjectService project_service)
        {
            _level_editing_service.PropertyChanged   += LevelEditingServiceOnPropertyChanged;
            _level_editing_service.CurrentLevelChanged      += LevelEditingServiceOnCurrentLevelChanged;
            _level_editing_service.PostSaveLevel          += LevelEditingServiceOnPostSaveLevel;
            _level_editing_service.SelectionChanged       += HandleSelectionChanged;

            _savable_service.RequestSavableForSaveAll     += HandleRequestSavableForSaveAll;

            // The startup and shutdown registrations both call UpdateEngineStateMenus, which
            // reacts only to the editor engine. Each registration result is kept so that
            // DisposeEngineEventHandlers can release all six handlers together.
            _engine_event_handlers = Make.ReadOnlyCollection.Of(
                _engine_service.AddEngineStartupHandler(UpdateEngineStateMenus),
                _engine_service.AddEngineShutdownHandler(UpdateEngineStateMenus),
                _engine_service.AddEditorEngineMessageHandler("show_viewport_context_menu",     HandleShowViewportContextMenu),
                _engine_service.AddEditorEngineMessageHandler("show_visualization_modes_menu",  HandleShowVisualizationModesMenu),
                _engine_service.AddEditorEngineMessageHandler("show_viewport_cameras_menu",     HandleShowViewportCamerasMenu),
                _engine_service.AddEditorEngineMessageHandler("show_view_options_menu",         HandleShowViewOptionsMenu)
            );

            // Refreshes the level menus at once, because no startup or property event may arrive
            // to report the current state.
            UpdateLevelOpsMenus();
        }

        /// <summary>
        /// Called through the entity action registered in the constructor, with the chosen asset's
        /// project-relative path as its only argument.
        /// </summary>
        public void SpawnEntityAsset(string project_relative_asset_path)
        {
            // Null, empty or whitespace paths are rejected before any path parsing.
            if (string.IsNullOrWhiteSpace(project_relative_asset_path)) throw new ArgumentException("project_relative_asset_path");

            string entity_name = Path.GetFileNameWithoutExtension(project_relative_asset_path);
            // Passing null to ChangeExtension strips the extension. For example,
            // "entities/box.entity" gives the resource name "entities/box", and entity_name above is
            // "box".
            var entity_path = new ResourceName(Path.ChangeExtension(project_relative_asset_path, null));

            // The name and the resource both come from the same path, so they always describe the
            // same entity asset.
            _level_editing_service.SpawnEntity(entity_name, entity_path);
        }

        /// <summary>
        /// Property names are matched against strings built from lambdas, so the checks follow any
        /// renaming of the service properties. A change that matches neither group is ignored.
        /// </summary>
        private void LevelEditingServiceOnPropertyChanged(object sender, PropertyChangedEventArgs property_changed_event_args)
        {
            var changed_property = property_changed_event_args.PropertyName;

            // IsLoadingLevel feeds can_level_op in UpdateLevelOpsMenus, so the File level items
            // are blocked while a level loads and released when loading ends.
            if (changed_property == ReflectionUtils.GetMemberName((LevelEditingService x) => x.IsLoadingLevel)) {
                UpdateLevelOpsMenus();
            }

            // All five flags map to the checkable Edit/Snapping items. The toggle handlers can set
            // SnapGlobal as a side effect, which raises its own change, so the whole section is
            // refreshed on any one of them.
            if (changed_property == ReflectionUtils.GetMemberName((LevelEditingService x) => x.SnapGlobal) ||
                changed_property == ReflectionUtils.GetMemberName((LevelEditingService x) => x.SnapToPoint) ||
                changed_property == ReflectionUtils.GetMemberName((LevelEditingService x) => x.SnapToSurface) ||
                changed_property == ReflectionUtils.GetMemberName((LevelEditingService x) => x.SnapToGrid) ||
                changed_property == ReflectionUtils.GetMemberName((LevelEditingService x) => x.SnapToRotationGrid)) {
                UpdateTransformMenuSectionCheckStatus();
            }

        }

        /// <summary>
        /// The handler receives every engine that starts or stops. Only the editor engine matters,
        /// because can_level_op tests EditorEngine.
        /// </summary>
        private void UpdateEngineStateMenus(IEngine engine)
        {
            if (engine == _engine_service.EditorEngine) {
                UpdateLevelOpsMenus();
            }
        }

        /// <summary>
        /// Engine handlers are released first, then the save-all and level events are removed. The
        /// final refresh recomputes the enabled state from the engine and loading flags as they are
        /// now.
        /// </summary>
        public void Unload()
        {
            DisposeEngineEventHandlers();

            _savable_service.RequestSavableForSaveAll     -= HandleRequestSavableForSaveAll;

            _level_editing_service.PropertyChanged   -= LevelEditingServiceOnPropertyChanged;
            _level_editing_service.CurrentLevelChanged      -= LevelEditingServiceOnCurrentLevelChanged;
            _level_editing_service.PostSaveLevel          -= LevelEditingServiceOnPostSaveLevel;
            _level_editing_service.SelectionChanged       -= HandleSelectionChanged;

            UpdateLevelOpsMenus();
        }

        /// <summary>
        /// The argument is the path of the level just saved, and it is used to find a companion
        /// file left next to it.
        /// </summary>
        private void LevelEditingServiceOnPostSaveLevel(object sender, EventArg<string> event_arg)
        {
            AskUserToCleanUpOldLevelEditorAssetFile(event_arg.Arg);
        }

        /// <summary>
        /// A changed level has its own grid and gizmo flags, so the Edit menu check marks are read
        /// again.
        /// </summary>
        private void LevelEditingServiceOnCurrentLevelChanged(object sender, EventArg<Option<IEditedLevel>> event_arg)
        {
            UpdateGlobalDisplayMenuSectionCheckStatus();
        }

        /// <summary>
        /// Adds the level to the save-all list only when a level is open and needs saving. With a
        /// known save path, it is saved there for the current project. Otherwise its descriptor
        /// carries the "level" type and the save dialog options. The service is added to
        /// AutoSavables every time, even with no level open.
        /// </summary>
        private void HandleRequestSavableForSaveAll(object sender, EventArg<SaveAllData> args)
        {
            Option.Do(_level_editing_service.EditedLevel, level => {
                if (level.NeedsSaving) {
                    args.Arg.Savables.Add(_level_editing_service.SaveFilePath.IsSome
                        ? new SavableDescriptor(_level_editing_service, _level_editing_service.SaveFilePath.Value, _project_service.CurrentProject.GetValueOrNull())
                        : new SavableDescriptor(_level_editing_service, "level", LevelEditingService.OpenSaveDialogOptions));
                }
            });

            args.Arg.AutoSavables.Add(_level_editing_service);
        }

        // ---------------------------------------------------------------------
        // Context menu handling
        // ---------------------------------------------------------------------
        private void HandleShowVisualizationModesMenu(IEngine engine, Dictionary<string, object> message, Option<byte[]> message_binary)
        {
            // A message without a parseable viewport_id shows no menu.
            Option.Do(message.TryParseGuid("viewport_id"), viewport_id => {
                var context_menu = _host_service.CreateContextMenu();

                // "Full Render" sets an empty mode name. Each callback resolves the viewport name
                // again when clicked, so if the viewport has gone, Do finds None and nothing
                // happens.
                context_menu.AddAction("Full Render",
                    result => _engine_viewport_service.GetViewportNameFromId(viewport_id).Do(name =>
                        _engine_viewport_service.SetVisualizationModeForViewport(name, "")));

                // Holds one submenu per category, so modes that share a category land in the same
                // submenu. Example: modes in categories A, B and A create two submenus, with A
                // holding two entries.
                var visualization_mode_categories = new Dictionary<string, ContextMenu>();

                _engine_viewport_service.AllVisualizationModes.ForEach(pair => {
                    // mode is declared inside the lambda, so each menu callback captures its own
                    // mode and not the last one in the loop.
                    VisualizationMode mode = pair.Value;
                    (visualization_mode_categories.GetValueOrAdd(mode.Category,
                                                                () => context_menu.AddSubmenu(mode.Category, true)))
                        .AddAction(mode.DisplayName,
                            result => _engine_viewport_service.GetViewportNameFromId(viewport_id).Do(name =>
                                _engine_viewport_service.SetVisualizationModeForViewport(name, mode.ResourceName)));
                });

                _host_service.Show(context_menu);
            });

        }

        /// <summary>
        /// Unlike the other menu handlers, this one reads viewport_id by direct indexing, a cast
        /// and Guid.Parse. A missing key, a non-string value or a bad Guid throws, the catch below
        /// logs it as a warning, and no menu is shown.
        /// </summary>
        private void HandleShowViewportCamerasMenu(IEngine engine, Dictionary<string, object> message)
        {
            try
            {
                // build menu
                var context_menu = _host_service.CreateContextMenu();

                string viewport_id_string = (string) message["viewport_id"];
                Guid viewport_id = Guid.Parse(viewport_id_string);
                string viewport_name = _engine_viewport_service.GetViewportNameFromId(viewport_id).Value;

                // Bail out if the viewport is not a level viewport
                if (!EngineViewportService.AllLevelViewportNames.Contains(viewport_name))
                {
                    return;
                }

                // Default cameras are matched on the viewport's own name, so each level viewport
                // lists only its own default entries.
                IEditorCamera[] default_cameras = _engine_viewport_service.AllEditorCameras
                    .Where(camera => camera.Type == CameraType.DEFAULT && camera.Name == viewport_name)
                    .ToArray();

                // Add default cameras first
                default_cameras.ForEach(default_camera => {
                    context_menu.AddAction(default_camera.DisplayName, menu_result => {
                        _engine_viewport_service.SetActiveCamera(viewport_name, default_camera);
                    });
                });

                // The separator appears only when default entries come before the Cameras submenu.
                if (default_cameras.Any())
                {
                    context_menu.AddSeparator();
                }

                // Now the submenu
                IEditorCamera[] level_owned_cameras = _engine_viewport_service.AllEditorCameras
                    .Where(camera => camera.Type == CameraType.LEVEL)
                    .ToArray();

                // The submenu is always added, so the menu has a Cameras entry even when the level
                // has none.
                ContextMenu cameras_menu = context_menu.AddSubmenu("Cameras", submenu:true);

                if (level_owned_cameras.Any())
                {
                    level_owned_cameras.ForEach(level_owned_camera => {
                        cameras_menu.AddAction(level_owned_camera.DisplayName, menu_result => {
                            _engine_viewport_service.SetActiveCamera(viewport_name, level_owned_camera);
                        });
                    });
                }
                else {
                    // A placeholder with no callback, so an empty camera list still shows an
                    // explanation rather than an empty submenu.
                    cameras_menu.AddAction("No cameras set up in scene", null, false);
                }
                _host_service.Show(context_menu);
            }
            catch(Exception e)
            {
                // Catches any exception thrown while the menu is built and logs its message, so a
                // bad engine message never escapes this handler.
                _log_service.AddMessage(LogMessageType.WARNING, "Received malformed show_viewport_cameras_menu message: {0}", e.Message);
            }
        }

        /// <summary>
        /// Both the Guid and the viewport settings must resolve, or nothing is shown. Each item is
        /// checkable, and its check mark shows the settings at the moment the menu opens. The
        /// callbacks pass the Guid as a string, and the toggle helpers parse it back and fetch the
        /// settings again when the item is clicked.
        /// </summary>
        private void HandleShowViewOptionsMenu(IEngine engine, Dictionary<string, object> message)
        {
             Option.Do(message.TryParseGuid("viewport_id"), viewport_id => {
                var context_menu = _host_service.CreateContextMenu();

                Option.Do(_engine_viewport_service.GetViewportSettingsFromId(viewport_id), viewport => {
                    context_menu.AddAction("Grid", menu_result => {
                        SetGridVisibilityForViewport(viewport_id.ToString());
                    },
                    true,
                    true,
                    viewport.IsGridVisible);
                    
                    context_menu.AddAction("Gizmos", menu_result => {
                        SetGizmoVisibilityForViewport(viewport_id.ToString());
                    },
                    true,
                    true,
                    viewport.AreGizmosVisible);

                    // Each performance item passes one key, such as "artist" or "fps", to both
                    // IsPerfhudVisible and TogglePerfhudVisibility. A new item needs the same key
                    // in both calls, or its check mark will not match what it toggles.
                    ContextMenu perf_hud_menu = context_menu.AddSubmenu("Performance Hud", true);

                    perf_hud_menu.AddAction("Artist Performance", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "artist");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("artist"));
                    
                    perf_hud_menu.AddAction("Audio", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "audio");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("audio"));

                    perf_hud_menu.AddAction("Culling Performance", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "culling");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("culling"));

                    perf_hud_menu.AddAction("FPS", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "fps");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("fps"));

                    perf_hud_menu.AddAction("Lua Performance", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "lua");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("lua"));

                    perf_hud_menu.AddAction("Memory Stats", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "memory");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("memory"));

                    perf_hud_menu.AddAction("Network Performance", menu_result => {
                        TogglePerfhudVisibilityForViewport(viewport_id.ToString(), "network");
                    },
                    true,
                    true,
                    viewport.IsPerfhudVisible("network"));
                
                    // Show sits inside the settings callback, so a Guid without settings builds a
                    // menu that is never shown.
                    _host_service.Show(context_menu);
                });
             });
        }

        /// <summary>
        /// The string comes from Guid.ToString in HandleShowViewOptionsMenu, so Guid.Parse reads it
        /// back. The settings are looked up again, so a viewport that has gone since the menu
        /// opened is skipped, and the gizmo flag is flipped rather than set.
        /// </summary>
        private void SetGizmoVisibilityForViewport(string viewport_id)
        {
            Option.Do(_engine_viewport_service.GetViewportSettingsFromId(Guid.Parse(viewport_id)), viewport => {
                viewport.ToggleGizmoVisibility();
            });
        }

        /// <summary>
        /// Same parsing and lookup as the gizmo helper, but it flips the grid flag of that
        /// viewport.
        /// </summary>
        private void SetGridVisibilityForViewport(string viewport_id)
        {
            Option.Do(_engine_viewport_service.GetViewportSettingsFromId(Guid.Parse(viewport_id)), viewport => {
                viewport.ToggleGridVisibility();
            });
        }

        /// <summary>
        /// Same parsing and lookup, but it flips only the performance display named by perf_hud and
        /// leaves the others as they are.
        /// </summary>
        private void TogglePerfhudVisibilityForViewport(string viewport_id, string perf_hud)
        {
            Option.Do(_engine_viewport_service.GetViewportSettingsFromId(Guid.Parse(viewport_id)), viewport => {
                viewport.TogglePerfhudVisibility(perf_hud);
            });
        }

        /// <summary>
        /// Collects every object whose global visibility is HIDDEN and shows them all in one call.
        /// With nothing hidden, no visibility command is issued.
        /// </summary>
        private void HandleUnhideAll()
        {
            Option.Do(_level_editing_service.EditedLevel, level => {
                var hidden_objects_ids = level.AllLevelObjects.Where(level_object => level.GetObjectGlobalVisibility(level_object.Id) == VisibilityType.HIDDEN)
                                                              .Select(obj => obj.Id)
                                                              .ToReadOnlyList();
                if (hidden_objects_ids.Count > 0)
                    level.PerformSetObjectsVisibility(hidden_objects_ids, true);
            });
        }

        /// <summary>
        /// Hides every level object except the selected ones. OfType drops selected items that are
        /// not level objects. An empty result returns early, so the method never hides the whole
        /// level. Example: with objects a, b and c and only b selected, a and c are hidden.
        /// </summary>
        private void HandleHideUnselected()
        {
            var selected_objs = _object_editing_service.SelectedObjects.OfType<ILevelObject>();
            var selected_ids = selected_objs.Select(level_object => level_object.Id).ToReadOnlyList();
            if (selected_ids.Count == 0)
            {
                return;
            }

            Option.Do(_level_editing_service.EditedLevel, level => {
                var unselected_ids = level.AllLevelObjects.Select(obj => obj.Id).Except(selected_ids).ToReadOnlyList();
                level.PerformSetObjectsVisibility(unselected_ids, false);
            });
        }

        /// <summary>
        /// Unlike HandleHideUnselected, this does not check for an empty selection; the ids are
        /// passed to the toggle command as they are.
        /// </summary>
        private void HandleToggleSelectedObjectsVisibility()
        {
            var selected_objs = _object_editing_service.SelectedObjects.OfType<ILevelObject>();
            var selected_ids = selected_objs.Select(level_object => level_object.Id).ToReadOnlyList();

            Option.Do(_level_editing_service.EditedLevel, level => {
                level.PerformToggleObjectsVisibility(selected_ids);
            });
        }

        /// <summary>
        /// Reads the level-wide grid flag and sets its negation through a level command.
        /// </summary>
        private void HandleToggleGridVisibility()
        {
            Option.Do(_level_editing_service.EditedLevel, level => {
                level.PerformSetShowGridAtOriginCommand(!level.ShowGridAtOrigin);
            });
        }

        /// <summary>
        /// Same read-and-negate pattern for the level's gizmo flag.
        /// </summary>
        private void HandleToggleGizmosVisibility()
        {
            Option.Do(_level_editing_service.EditedLevel, level => {
                level.PerformSetAreGizmosVisibleCommand(!level.AreGizmosVisible);
            });
        }

        /// <summary>
        /// The save prompt comes first, with save-as prompting enabled, so unsaved work can be
        /// kept. CreateNewLevel runs as the completion callback.
        /// </summary>
        private void HandleNewLevelMenuCommand()
        {
            _savable_service.SaveFile(_level_editing_service, prompt_save_as:true, save_file_path:_level_editing_service.SaveFilePath,
                                  completion_callback:CreateNewLevel, save_dialog_options:LevelEditingService.OpenSaveDialogOptions);
        }

        /// <summary>
        /// Only a cancelled operation stops the new level; any other status goes on to
        /// CreateNewLevel.
        /// </summary>
        private void CreateNewLevel(SaveResponseStatus save_status)
        {
            if (save_status.IsOperationCancelled())
                return;

            _level_editing_service.CreateNewLevel();
        }

        /// <summary>
        /// Same save-first sequence as New Level, with OpenLevelCallback choosing the level once
        /// saving is settled.
        /// </summary>
        private void HandleOpenLevelMenuCommand()
        {
            _savable_service.SaveFile(_level_editing_service, prompt_save_as: true, save_file_path:_level_editing_service.SaveFilePath,
                                  completion_callback: OpenLevelCallback, save_dialog_options: LevelEditingService.OpenSaveDialogOptions);
        }
        /// <summary>
        /// Files that the service does not treat as level editor files are ignored. The load waits
        /// for the save prompt and runs only when status.Result has a value, which is a different
        /// test from the cancel check in OpenLevelCallback.
        /// </summary>
        private void HandleLevelAssetInvocation(Project project, string absolute_asset_path)
        {
            if (!_level_editing_service.IsLevelEditorFile(absolute_asset_path))
                return;

            Action<SaveResponseStatus> save_completed = (status) =>
            {
                Option.Do(status.Result, (result) =>
                {
                    _level_editing_service.LoadLevel(absolute_asset_path);
                });
            };

            _savable_service.SaveFile(_level_editing_service, prompt_save_as: true,  save_file_path: _level_editing_service.SaveFilePath,
                                      completion_callback: save_completed, save_dialog_options: LevelEditingService.OpenSaveDialogOptions);
        }

        /// <summary>
        /// After the save step, this lists level files under the project's source directory as
        /// resource names. The chosen name is turned back into a path with the level extension and
        /// loaded. With no current project, a warning is logged instead.
        /// </summary>
        private void OpenLevelCallback(SaveResponseStatus status)
        {
            if (status.IsOperationCancelled())
                return;

            _project_service.CurrentProject.MatchDo(
                project => {
                    // Entries are first filtered by a plain string prefix on the source directory,
                    // then by the level extension.
                    string source_dir = project.SourceDirectory;
                    _host_service.OpenModalTextPickDialog("Open Level",
                        FileSystemUtils.GetFilePaths(_project_service.AllEntries.Where(file => file.Path.StartsWith(source_dir)),
                                                     LevelEditingService.LevelFileExtension)
                        .ToList()
                        .ConvertAll(project.PathToResourceName),
                        (accepted, value) => {
                            // Loading needs both an accepted dialog and a picked value.
                            if (accepted && value.IsSome)
                                _level_editing_service.LoadLevel(project.ResourceNameToPath(value.Value, LevelEditingService.LevelFileExtension));
                        },
                        new Size(450, 400)
                    );
                },
                    () => {
                        _log_service.AddMessage(LogMessageType.WARNING, "No level can be selected for an undefined project.");
                    });
        }

        /// <summary>
        /// In builds that are not productized, an existing save path whose asset is read-only
        /// blocks the save and shows an information box. Otherwise the level is saved to its
        /// current path without a save-as prompt.
        /// </summary>
        private void HandleSaveLevelMenuCommand()
        {
            // We don't need check the resource mapping state in productized build
            if (!BuildInformation.Productized())
            {
                // Check if the resource is read-only or mapped.
                // If it is, it cannot be overwritten. Prompt user to perform a Save As to a different location...
                if (_level_editing_service.SaveFilePath.IsSome)
                {
                    // When LoadAsset returns None, the read-only test does not apply and the save
                    // goes ahead.
                    Option<IAsset> asset = _asset_service.LoadAsset(_level_editing_service.SaveFilePath.Value);
                    if (asset.IsSome && _asset_service.IsReadOnly(asset.Value))
                    {
                        // A single OK button in information style; the callback ignores the
                        // result, because the only outcome is the return below.
                        Dictionary<string, object> dialog_options = new Dictionary<string, object> { { "buttons", new[] { "ok" } }, { "style", "information" } };
                        _host_service.OpenMessageBoxDialog("Level Editor", "Read-only and/or mapped level cannot be overwritten", dialog_options, (accepted, value) => { });
                        return;
                    }
                }
            }

            // Nothing needs to run after this save, so no callback is given.
            _savable_service.SaveFile(_level_editing_service, prompt_save_as: false, save_file_path:_level_editing_service.SaveFilePath,
                                completion_callback: null /* don't care */, save_dialog_options: LevelEditingService.OpenSaveDialogOptions);
        }

        private void HandleSaveLevelAsMenuCommand()
        {

            // Always opens the save-as flow and offers the level editing service's default
            // locations.
            _savable_service.SaveFileAs(_level_editing_service, null, LevelEditingService.OpenSaveDialogOptions,
                                        LevelEditingService.DefaultSaveAsLocations);
        }

        /// <summary>
        /// Needs a current project. An ExportFbx object acts as the savable, so the save-as dialog
        /// decides where the export goes, and no default locations are given.
        /// </summary>
        private void HandleExportSelectedUnitsMenuCommand()
        {
            if (_project_service.CurrentProject.IsNone) {
                return;
            }

            var export_fbx = new ExportFbx(_engine_service, _log_service);
            _savable_service.SaveFileAs(export_fbx, null, ExportFbx.ExportLevelUnitsToDialogOption, null);
        }

        /// <summary>
        /// Deletes through the level service; the Delete menu item's enabled state follows the
        /// selection through UpdateItemOpsMenus.
        /// </summary>
        private void HandleDeleteMenuCommand()
        {
            _level_editing_service.DeleteLevelSelectedObjects();
        }

        private void HandleSelectMenuCommand()
        {
            // Pressing Select while the select tool is active flips the mode between window and
            // crossing; otherwise it only switches to the select tool. Example: with Move active,
            // the first press selects the tool and the second flips the mode.
            if (_level_editing_service.SelectedToolName == LevelEditingConstantNames.SelectToolName) {
                _level_editing_service.SelectionModeName = _level_editing_service.SelectionModeName == LevelEditingConstantNames.SelectionWindowName ?
                                                           LevelEditingConstantNames.SelectionCrossingName :
                                                           LevelEditingConstantNames.SelectionWindowName;
            }
            else {
                _level_editing_service.SelectedToolName = LevelEditingConstantNames.SelectToolName;
            }
        }

        private void HandleTranslateMenuCommand()
        {
            // Same two-step rule for Move. Repeated presses flip the translation reference, where
            // world becomes local and any other value becomes world.
            if (_level_editing_service.SelectedToolName == LevelEditingConstantNames.MoveToolName) {
                _level_editing_service.CoordReferenceSystemTranslationName = _level_editing_service.CoordReferenceSystemTranslationName == LevelEditingConstantNames.ReferenceWorldName ?
                                                                             LevelEditingConstantNames.ReferenceLocalName :
                                                                             LevelEditingConstantNames.ReferenceWorldName;
            }
            else {
                _level_editing_service.SelectedToolName = LevelEditingConstantNames.MoveToolName;
            }
        }

        private void HandleRotateMenuCommand()
        {
            // Same rule for Rotate, applied to the rotation reference system, which is separate
            // from the translation reference.
            if (_level_editing_service.SelectedToolName == LevelEditingConstantNames.RotateToolName) {
                _level_editing_service.CoordReferenceSystemRotationName = _level_editing_service.CoordReferenceSystemRotationName == LevelEditingConstantNames.ReferenceWorldName ?
                                                                          LevelEditingConstantNames.ReferenceLocalName :
                                                                          LevelEditingConstantNames.ReferenceWorldName;
            }
            else {
                _level_editing_service.SelectedToolName = LevelEditingConstantNames.RotateToolName;
            }
        }

        private void HandleScaleMenuCommand()
        {
            // Unlike Select, Move and Rotate, a second press of Scale changes nothing further.
            _level_editing_service.SelectedToolName = LevelEditingConstantNames.ScaleToolName;
        }

        private void HandleClearSelectionMenuCommand()
        {
            // Clears the object creator's pick first if there is one. The editing selection is
            // emptied only when nothing is picked there, so each press clears only one of the two.
            if (_object_creator_service.SelectedItem != null) {
                _object_creator_service.ClearSelection();
            }
            else {
                _object_editing_service.PerformSetSelectionCommand(Make.ReadOnlyCollection.Empty<object>());
            }
        }

        private void HandlePlacementMenuCommand()
        {
            _level_editing_service.SelectedToolName = LevelEditingConstantNames.PlaceToolName;
        }

        private void HandleGlobalSnapToggleMenuCommand()
        {
            // Flips only the master switch and leaves the individual snap modes as they are.
            _level_editing_service.SnapGlobal = !_level_editing_service.SnapGlobal;
        }

        private void HandleSnapToSurfaceToggleMenuCommand()
        {
            // Turning a mode on also turns global snapping on, so an enabled mode is never left
            // behind a disabled master switch. Turning a mode off leaves SnapGlobal unchanged.
            _level_editing_service.SnapToSurface = !_level_editing_service.SnapToSurface;
            if (!_level_editing_service.SnapGlobal && _level_editing_service.SnapToSurface)
                _level_editing_service.SnapGlobal = true;
        }

        private void HandleSnapToPointToggleMenuCommand()
        {
            // Same rule as surface snapping: enabling point snapping forces SnapGlobal on.
            _level_editing_service.SnapToPoint = !_level_editing_service.SnapToPoint;
            if (!_level_editing_service.SnapGlobal && _level_editing_service.SnapToPoint)
                _level_editing_service.SnapGlobal = true;
        }

        private void HandleSnapToGridToggleMenuCommand()
        {
            // Same rule: enabling grid snapping forces SnapGlobal on, and disabling it leaves the
            // master switch alone.
            _level_editing_service.SnapToGrid = !_level_editing_service.SnapToGrid;
            if (!_level_editing_service.SnapGlobal && _level_editing_service.SnapToGrid)
                _level_editing_service.SnapGlobal = true;
        }

        private void HandleRotationSnapToggleMenuCommand()
        {
            // Same rule for rotation snapping, which the Z hotkey reaches.
            _level_editing_service.SnapToRotationGrid = !_level_editing_service.SnapToRotationGrid;
            if (!_level_editing_service.SnapGlobal && _level_editing_service.SnapToRotationGrid)
                _level_editing_service.SnapGlobal = true;
        }

        private void HandleGridSizeMenuCommand()
        {
            // The dialog starts from the current grid size formatted in the current culture and
            // validates input as a double through the helper. double.TryParse without a culture
            // also uses the current culture, so the input and the parse use the same number
            // format.
            _host_service.OpenModalTextInputDialog("Enter the desired size for the grid in meters (horizontal x vertical)",
                (accepted, value_option) => {
                    // A cancelled dialog leaves the grid size unchanged.
                    if(!accepted)
                        return;

                    Option.Do(value_option, (value) => {
                        double size;
                        // The TryParse result is not checked. Input that fails to parse sets the
                        // grid size to 0.
                        double.TryParse(value, out size);

                        _level_editing_service.GridSize = size;
                    });
                },
                Option.Some(""),
                _level_editing_service.GridSize.ToString(CultureInfo.CurrentCulture),
                (v) => DialogServiceHelper.ValidateInputIsDouble(v, 0));
        }


        /// <summary>
        /// The selector chooses the ids from the edited level: Frame All passes every level object
        /// id and Frame Selected passes the selection. With no level open, Select gives None and
        /// nothing is framed.
        /// </summary>
        private void HandleFrameMenuCommand(Func<IEditedLevel, IEnumerable<string>> get_framed_object_ids)
        {
            if (get_framed_object_ids == null)
                throw new ArgumentNullException("get_framed_object_ids");

            Option<IEnumerable<string>> object_ids_to_frame = _level_editing_service.EditedLevel.Select(get_framed_object_ids);
            Option.Do(object_ids_to_frame, _level_editing_service.FrameLevelObjectsInFocusedViewport);
        }

        private void HandleCloneSelectionCommand()
        {
            _level_editing_service.CloneSelection();
        }

        private void HandleCopySelectionCommand()
        {
            _level_editing_service.CopySelectedLevelObjects();
        }

        private void HandlePasteCommand()
        {
            // The context menu Paste passes the same true argument to PasteFromClipboard.
            _level_editing_service.PasteFromClipboard(true);
        }

        private void HandleCutSelectionCommand()
        {
            _level_editing_service.CutSelectedLevelObjects();
        }

        private void HandleBakeReflectionProbesCommand()
        {
            _level_editing_service.BakeReflectionProbes();
        }

        private void HandleClearReflectionProbesCommand()
        {
            _level_editing_service.ClearReflectionProbes();
        }

        private void HandleStopTestingCommand()
        {
            // Uses the same empty-string argument as the stop branch of the Test Level toggle.
            _level_editing_service.StopTesting("");
        }

        private void HandleTestLevelCommand()
        {
            // The Test Level hotkey works as a toggle. It starts a RUNNING test of the open level,
            // or stops a test already running. With no level and no test, it does nothing.
            if (!_level_editing_service.IsTestingLevel())
            {
                Option.Do(_level_editing_service.EditedLevel, level => {
                    _level_editing_service.TestLevel(level, RunningMode.RUNNING, "");
                });
            }
            else
            {
                _level_editing_service.StopTesting("");
            }
        }

        private void HandleRunProjectCommand()
        {
            // Does the same as the public RunCurrentProject method below.
            _engine_service.RunProject();
        }

        /// <summary>
        /// Runs the chosen operation for every selected object that is a Unit or a ParticleEffect,
        /// building an asset path from its type or effect plus an extension. Objects of other
        /// kinds, or ones whose cast fails, are skipped. Example: a Unit whose Type is "props/box"
        /// gives "props/box.unit".
        /// </summary>
        public void HandleObjectOperation(ContextMenuResult result)
        {
            var level = _level_editing_service.EditedLevel.Value;

            // Performing the operations on all selected units
            foreach (string id in level.SelectedObjectIds)
            {
                var selected_option = level.GetObjectById(id);
                if(selected_option.IsNone)
                    continue;

                string type = "";
                // The kind is picked by the display name string first, then confirmed by a cast;
                // both must agree for the object to be used.
                if (selected_option.Value.TypeDisplayName.Equals("Unit"))
                {
                    var unit = selected_option.Value as IUnit;
                    type = unit != null ? unit.Type + ".unit" : "";
                }
                else if (selected_option.Value.TypeDisplayName.Equals("ParticleEffect"))
                {
                    var particle = selected_option.Value as ParticleEffect;
                    type = particle != null ? particle.Effect + ".particle_editor" : "";
                }

                if (string.IsNullOrEmpty(type))
                    continue;
                // ItemId is the key the entry was registered under. Only the two keys registered
                // in the constructor have a case here, and any other id falls through the switch
                // with no effect.
                switch (result.ItemId)
                {
                    case "FindAssetInBrowser":
                        {
                            // Sends the built path as the single element of the event payload.
                            _marshalling_service.EmitEvent("OfferGotoResourcePath", new List<object> { type });
                            break;
                        }
                    case "Open":
                        {
                            _asset_service.InvokeAsset(type);
                            break;
                        }
                }
            }
        }

        private void HandleShowViewportContextMenu(IEngine engine, Dictionary<string, object> message, Option<byte[]> message_binary)
        {
            // A missing viewport_id falls back to an empty string before parsing.
            Guid viewport_id = Guid.Parse((string)Option.GetValueOrDefault(message.TryGetValue("viewport_id"), string.Empty));
            Option<string> viewport_name = _engine_viewport_service.GetViewportNameFromId(viewport_id);

            // Bail out if the viewport id is weird or the viewport is not a level viewport
            if (viewport_name.IsNone || !EngineViewportService.AllLevelViewportNames.Contains(viewport_name.Value))
            {
                return;
            }

            ShowViewportContextMenu();
        }

        private void AskUserToCleanUpOldLevelEditorAssetFile(string path)
        {
            // Derives the older companion file from the saved level path, and asks about it only
            // if that file exists on disk.
            string old_level_editor_file_path = Level.GetOldCorrespondingLevelEditorFile(path);
            if (File.Exists(old_level_editor_file_path))
            {
                var options = new Dictionary<string, object>
                {
                    { "buttons", new[] { "yes", "no" } },
                    { "yesLabel", "Delete" }, { "noLabel", "Keep" }, { "style", "warning" }
                };

                _host_service.OpenMessageBoxDialog("Delete old level_editor file?",
                    "We have merged the old .level_editor data to the .level file.\n\n<b>Do you want to delete the .level_editor file?</b>",
                    options,
                    (accepted, value) => {
                        // Only an accepted "yes" deletes the file. A failed delete is logged as a
                        // warning and does not propagate out of the dialog callback.
                        if (accepted && string.Equals(value.GetValueOrNull(), "yes"))
                        {
                            try
                            {
                                FileSystemUtils.Delete(old_level_editor_file_path);
                            }
                            catch (Exception) {
                                _log_service.AddMessage(LogMessageType.WARNING, "Failed to delete old level editor file {0}", old_level_editor_file_path);
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Order values place items within and across sections, and hotkeys are bound here.
        /// Checkable items take their first check state from the service at registration time.
        /// Later changes arrive through UpdateTransformMenuSectionCheckStatus and
        /// UpdateGlobalDisplayMenuSectionCheckStatus, which address items by these same paths, so a
        /// path changed here must be changed there too.
        /// </summary>
        private void RegisterMenu(HostService host_service)
        {
            // File
            host_service.RegisterMenuItem(new MenuItem { path="File/LEVELS", order=100, section=true});
            host_service.RegisterMenuAction(new MenuAction(path:"File/New Level",               executed:HandleNewLevelMenuCommand,               order:110, hotkey:"Ctrl+N"));
            host_service.RegisterMenuAction(new MenuAction(path:"File/Open Level",              executed:HandleOpenLevelMenuCommand,              order:120, hotkey:"Ctrl+O"));
            host_service.RegisterMenuAction(new MenuAction(path:"File/Save Level",              executed:HandleSaveLevelMenuCommand,              order:130, hotkey:"Ctrl+S"));
            host_service.RegisterMenuAction(new MenuAction(path:"File/Save Level As",           executed:HandleSaveLevelAsMenuCommand,            order:140));
            host_service.RegisterMenuItem(new MenuItem { path="File/IMPORT & EXPORT", order=200, section=true});
            host_service.RegisterMenuAction(new MenuAction(path:"File/Export Selected",       executed:HandleExportSelectedUnitsMenuCommand,     order:220 ));

            // Edit/Object Management
            host_service.RegisterMenuItem(new MenuItem { path="Edit/EDIT", order=200, section=true});
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Duplicate",               executed:HandleCloneSelectionCommand, order:210, hotkey:"Ctrl+D"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Cut",                     executed:HandleCutSelectionCommand, order:211, hotkey:"Ctrl+X"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Copy",                    executed:HandleCopySelectionCommand, order:212, hotkey:"Ctrl+C"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Paste",                   executed:HandlePasteCommand, order:213, hotkey:"Ctrl+V"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Delete",                  executed:HandleDeleteMenuCommand, order:220, hotkey:"Delete"));
            host_service.RegisterMenuItem(new MenuItem { path="Edit/SELECT", order=250, section=true});
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Deselect All",            executed:HandleClearSelectionMenuCommand, order:260, hotkey:"Alt+D"));

            // Edit/Transforms
            host_service.RegisterMenuItem(new MenuItem { path="Edit/TRANSFORM", order=300, section=true});
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Select",                  executed:HandleSelectMenuCommand,                order:305, hotkey:"Q"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Move",                    executed:HandleTranslateMenuCommand,             order:310, hotkey:"W"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Rotate",                  executed:HandleRotateMenuCommand,                order:320, hotkey:"E"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Scale",                   executed:HandleScaleMenuCommand,                 order:330, hotkey:"R"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Placement",               executed:HandlePlacementMenuCommand,              order:340, hotkey:"T"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Grid Size...",            executed:HandleGridSizeMenuCommand,                order:350, hotkey:"Ctrl+G"));
            host_service.RegisterMenuItem(new MenuItem { path="Edit/Snapping", order=360});
            // The Snapping Enabled check starts from SnapGlobal as it is when the menu is
            // registered.
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Snapping/Snapping Enabled", executed: HandleGlobalSnapToggleMenuCommand, order: 361, hotkey: "X", checkable:true, checked_value:_level_editing_service.SnapGlobal));
            host_service.RegisterMenuItem(new MenuItem { path = "Edit/Snapping/SnappinghSeparator", separator = true, order = 362 });
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Snapping/Snap To Point", executed: HandleSnapToPointToggleMenuCommand, order: 363, checkable: true, checked_value: _level_editing_service.SnapToPoint));
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Snapping/Snap To Surface", executed: HandleSnapToSurfaceToggleMenuCommand, order: 364, checkable: true, checked_value: _level_editing_service.SnapToSurface));
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Snapping/Snap To Grid", executed: HandleSnapToGridToggleMenuCommand, order: 365, checkable: true, checked_value: _level_editing_service.SnapToGrid));
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Snapping/Rotation Snap", executed: HandleRotationSnapToggleMenuCommand, order: 366, hotkey: "Z", checkable: true, checked_value: _level_editing_service.SnapToRotationGrid));

            // Edit/Global_Display
            host_service.RegisterMenuItem(new MenuItem { path="Edit/GLOBAL DISPLAY", order=460, section=true});
            // With no level open, the first check state defaults to true, the same as the None
            // branch of UpdateGlobalDisplayMenuSectionCheckStatus.
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Grid",                    executed:HandleToggleGridVisibility, order:471, hotkey:"G", checkable: true,
                                                           checked_value : _level_editing_service.EditedLevel.Select(level => level.ShowGridAtOrigin).GetValueOrDefault(true)));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Gizmos",                  executed:HandleToggleGizmosVisibility, order:472, checkable:true,
                                                           checked_value : _level_editing_service.EditedLevel.Select(level => level.AreGizmosVisible).GetValueOrDefault(true)));

            host_service.RegisterMenuItem(new MenuItem { path="Edit/Object Visibility", order=475});
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Object Visibility/Hide \\ Unhide Selected", executed:HandleToggleSelectedObjectsVisibility, order:476, hotkey:"H"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Object Visibility/Hide Unselected",          executed:HandleHideUnselected, order:477, hotkey:"Alt+H"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Object Visibility/Unhide All",               executed:HandleUnhideAll, order:478, hotkey:"Ctrl+Alt+H"));
            
            // Edit/View
            host_service.RegisterMenuItem(new MenuItem { path="Edit/VIEW", order=480, section=true});
            // Both frame items share HandleFrameMenuCommand and differ only in the selector they
            // pass.
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Frame All",               executed: () => HandleFrameMenuCommand(level => level.GetLevelObjectIds()), order: 482, hotkey: "A"));
            host_service.RegisterMenuAction(new MenuAction(path: "Edit/Frame Selected",          executed: () => HandleFrameMenuCommand(level => level.SelectedObjectIds),   order: 483, hotkey: "F"));

            // Edit/Level Testing
            host_service.RegisterMenuItem(new MenuItem { path="Edit/LEVEL TESTING", order=600, section=true});
            host_service.RegisterMenuItem(new MenuItem { path="Edit/Level Testing", order=610});
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Level Testing/Test Level", executed:HandleTestLevelCommand, order:611, hotkey:"F8"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Level Testing/Stop", executed:HandleStopTestingCommand, order:612));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Level Testing/Run Project", executed:HandleRunProjectCommand, order:614));


            // Edit/Engine
            host_service.RegisterMenuItem(new MenuItem { path="Edit/ENGINE", order=700, section=true});
            host_service.RegisterMenuItem(new MenuItem { path="Edit/Engine", order=710});
            // Bound directly as method groups on the engine service, without a handler in this
            // class.
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Engine/Restart Engine", executed:_engine_service.RestartEditorEngine, order:720, hotkey:"Ctrl+F6"));
            host_service.RegisterMenuAction(new MenuAction(path:"Edit/Engine/Terminate Engine", executed:_engine_service.TerminateEditorEngine, order:730));

            //Window/Lighting
            host_service.RegisterMenuItem(new MenuItem { path="Window/LIGHTING & SHADING", order=600, section=true});
            host_service.RegisterMenuItem(new MenuItem { path="Window/Lighting", order=620});
            host_service.RegisterMenuAction(new MenuAction(path:"Window/Lighting/Clear Reflection Probes", executed:HandleClearReflectionProbesCommand, order:622));
            host_service.RegisterMenuAction(new MenuAction(path:"Window/Lighting/Bake Reflection Probes", executed:HandleBakeReflectionProbesCommand, order:623));

            // Applies the enabled state immediately after registration, before any engine event
            // has arrived.
            UpdateLevelOpsMenus();
        }

        private void HandleSelectionChanged(object sender, EventArg<ReadOnlyCollection<string>> e)
        {
            // Passes true when the selection is empty, the same flag sense UpdateLevelOpsMenus
            // uses for its blocked state, and keeps the label unchanged.
            _host_service.UpdateMenuItem("File/Export Selected", "Export Selected", e.Arg.Count == 0);
            UpdateItemOpsMenus(e.Arg.Count == 0);
        }

        private void UpdateLevelOpsMenus()
        {
            // Disable level operations while no editor engine runs or a level is loading.
            bool can_level_op = _engine_service.EditorEngine != null && !_level_editing_service.IsLoadingLevel;

            // Example: with an editor engine running and no level loading, can_level_op is true,
            // so false is passed for each of the four items.
            _host_service.UpdateMenuItem("File/New Level",             "", !can_level_op);
            _host_service.UpdateMenuItem("File/Open Level",            "", !can_level_op);
            _host_service.UpdateMenuItem("File/Save Level",            "", !can_level_op);
            _host_service.UpdateMenuItem("File/Save Level As",         "", !can_level_op);
        }

        /// <summary>
        /// The parameter receives what HandleSelectionChanged computes, true for an empty
        /// selection, and passes it unchanged to each of the four edit items.
        /// </summary>
        private void UpdateItemOpsMenus(bool can_item_op)
        {
            _host_service.UpdateMenuItem("Edit/Duplicate", "", can_item_op);
            _host_service.UpdateMenuItem("Edit/Cut",       "", can_item_op);
            _host_service.UpdateMenuItem("Edit/Copy",      "", can_item_op);
            _host_service.UpdateMenuItem("Edit/Delete",    "", can_item_op);
        }

        private void OpenConnections()
        {
            // Emits the event with no payload; it is the callback for Add Device in the Connect to
            // Device submenu.
            _marshalling_service.EmitEvent("OpenConnections", null);
        }

        private void UpdateGlobalDisplayMenuSectionCheckStatus()
        {
            // Reads the grid and gizmo flags of the open level. With none open, both items are
            // shown checked, matching the registration default.
            _level_editing_service.EditedLevel.MatchDo(level =>
            {
                    _host_service.UpdateMenuActionCheckStatus("Edit/Grid",   true, level.ShowGridAtOrigin);
                    _host_service.UpdateMenuActionCheckStatus("Edit/Gizmos", true, level.AreGizmosVisible);
            },
            () =>
            {
                    _host_service.UpdateMenuActionCheckStatus("Edit/Grid", true, true);
                    _host_service.UpdateMenuActionCheckStatus("Edit/Gizmos", true, true);
            });
        }

        private void UpdateTransformMenuSectionCheckStatus()
        {
            // Mirrors all five snap flags into their menu items at once, whatever flag changed.
            _host_service.UpdateMenuActionCheckStatus("Edit/Snapping/Snapping Enabled", true, _level_editing_service.SnapGlobal);
            _host_service.UpdateMenuActionCheckStatus("Edit/Snapping/Snap To Point", true, _level_editing_service.SnapToPoint);
            _host_service.UpdateMenuActionCheckStatus("Edit/Snapping/Snap To Surface", true, _level_editing_service.SnapToSurface);
            _host_service.UpdateMenuActionCheckStatus("Edit/Snapping/Snap To Grid", true, _level_editing_service.SnapToGrid);
            _host_service.UpdateMenuActionCheckStatus("Edit/Snapping/Rotation Snap", true, _level_editing_service.SnapToRotationGrid);
        }

        private void ShowViewportContextMenu()
        {
            // Sections are added in a fixed order. The cut/copy/paste and device sections add a
            // separator only when earlier items already exist.
            var menu = _host_service.CreateContextMenu();

            AddOpenToContextMenu(menu);
            AddCutCopyPasteToContextMenu(menu);
            AddMoveSelectionToLayerToContextMenu(menu);
            AddConnectToDeviceToContextMenu(menu, _engine_service.RemoteEngines, _engine_service.StartRemoteEngine, _engine_service.StopRemoteEngine, OpenConnections);
            AddSendToDCCContextMenus(menu);

            _host_service.Show(menu);
        }

        internal void RegisterViewportContextMenu(string item_id, ContextMenuItem context_menu_item)
        {
            // Dictionary.Add throws ArgumentException when the id is already registered.
            _registered_context_menus.Add(item_id, context_menu_item);
        }

        internal void UnregisterViewportContextMenu(string item_id)
        {
             // Unknown ids are ignored.
             if (_registered_context_menus.ContainsKey(item_id))
             {
                 _registered_context_menus.Remove(item_id);
             }
        }

        /// <summary>
        /// Changes the stored item in place through the dictionary indexer, which works because
        /// ContextMenuItem is a reference type. The change appears the next time the viewport menu
        /// is built. Unknown ids are ignored.
        /// </summary>
        internal void ModifyViewPortContextMenu(string item_id, string label, bool enabled, bool checkable, bool is_checked) {
            if (!_registered_context_menus.ContainsKey(item_id))
                return;
            _registered_context_menus[item_id].label = label;
            _registered_context_menus[item_id].enabled = enabled;
            _registered_context_menus[item_id].checkable = checkable;
            _registered_context_menus[item_id].is_checked = is_checked;
        }

        public bool GetViewportContextMenuCheck(string item_id) {
            ContextMenuItem menu_item;
            // Returns false for an unknown id or an item that is not checkable, whatever its
            // stored check state.
            if (!_registered_context_menus.TryGetValue(item_id, out menu_item) || !menu_item.checkable)
                return false;
            return menu_item.is_checked;
        }

        private static void AddConnectToDeviceToContextMenu(ContextMenu menu, IEnumerable<IEngine> remote_engines, Action<Guid> start_engine, Action<Guid> stop_engine, Action open_connections)
        {
            // Clicking a stopped target starts it and clicking a running one stops it. Which
            // delegate applies is chosen per item below from IsRunning.
            var stopped_target_clicked = new ContextMenuDelegate(result => start_engine.Invoke(Guid.Parse(result.ItemId)));
            // Parses the item id back to the engine Guid, as the stopped-target delegate does.
            var started_target_clicked = new ContextMenuDelegate(result => stop_engine.Invoke(Guid.Parse(result.ItemId)));
            var options_menu_clicked   = new ContextMenuDelegate(result => open_connections.Invoke());

            // Connect to Device submenu
            if (menu.GetItems().Count > 0)
                menu.AddSeparator();

            ContextMenu connect_to_device_menu = menu.AddSubmenu("Connect to Device", true);

            // A RemoteEngine array is used as it is. Any other sequence keeps only the engines
            // whose platform is remote. The later Cast to RemoteEngine requires every kept engine
            // to be a RemoteEngine.
            IEngine[] remote_platforms = remote_engines as RemoteEngine[] ?? remote_engines.Where(target => target.Platform.IsRemote).ToArray();
            if (!remote_platforms.Any())
            {
                // With no remote engines, the submenu offers only Add Device, which emits
                // OpenConnections.
                connect_to_device_menu.AddAction("Add Device", options_menu_clicked);
            }
            else
            {
                // Each item is checked while its engine runs, and it takes the delegate that
                // reverses that state.
                remote_platforms.Cast<RemoteEngine>().ForEach(re => {
                    // The item id is the target Guid as a string. The click delegates above
                    // parse it back, so the id must stay in Guid format.
                    connect_to_device_menu.AddAction(re.Target.Id.ToString(), label: re.Target.Name, executed: re.IsRunning ? started_target_clicked : stopped_target_clicked, checkable: true, is_checked: re.IsRunning);
                });
            }
        }

        /// <summary>
        /// Registered entries appear only when exactly one object is selected. When that object is
        /// not a unit, the "Open" entry is left out and the others are kept.
        /// </summary>
        private void AddOpenToContextMenu(ContextMenu menu)
        {
            var level = _level_editing_service.EditedLevel.Value;

            if (level.SelectedObjectIds.Count == 1)
            {
                IUnit selected_object = level.GetObjectById(level.SelectedObjectIds[0]).Value as IUnit;
                
                foreach (var context_menu_action in _registered_context_menus)
                {
                    if(selected_object == null && context_menu_action.Key == "Open")
                        continue;
                    
                    ContextMenuItem menu_item = context_menu_action.Value;
                    menu.AddAction(context_menu_action.Key, menu_item.label, menu_item.callback, menu_item.enabled, menu_item.checkable, menu_item.is_checked);
                }
            }
        }

        private void AddCutCopyPasteToContextMenu(ContextMenu menu)
        {
            // Nothing is added without an open level, so no separator appears either.
            if(_level_editing_service.EditedLevel.IsNone)
                return;

            var level = _level_editing_service.EditedLevel.Value;
            if(menu.GetItems().Count > 0)
                menu.AddSeparator();

            // Fresh Guid ids keep these items apart from registered ids. Cut and Copy are enabled
            // only with at least one selected object; Paste is always enabled.
            menu.AddAction(Guid.NewGuid().ToString(), "Cut",   result => _level_editing_service.CutSelectedLevelObjects(),   level.SelectedObjectIds.Count >= 1);
            menu.AddAction(Guid.NewGuid().ToString(), "Copy",  result => _level_editing_service.CopySelectedLevelObjects(),  level.SelectedObjectIds.Count >= 1);
            menu.AddAction(Guid.NewGuid().ToString(), "Paste", result => _level_editing_service.PasteFromClipboard(true), true);
        }

        private void AddMoveSelectionToLayerToContextMenu(ContextMenu menu)
        {

            // The shared delegate moves the selection to the layer named by the clicked item's
            // label, so each layer item's label must be exactly the layer name. It reads the
            // edited level and its selection when clicked.
            var move_to_layer_clicked =
                new ContextMenuDelegate(result => {
                    _level_editing_service.EditedLevel.Do(
                        level => {
                            ReadOnlyCollection<string> ids = level.SelectedObjectIds;
                            level.PerformMoveObjectsToLayerCommand(ids, result.Label);
                        });
                });

            _level_editing_service.EditedLevel.Do(level =>
            {
                // Without a selection, the whole layer submenu is left out.
                if (!level.SelectedObjectIds.Any())
                    return;

                var move_to_layer_menu = menu.AddSubmenu("Move Selection to Layer", submenu:true);

                // Layers are listed in sorted order, followed by a separator and New Layer.
                level.Layers.OrderBy(layer => layer)
                    .ForEach(layer => {
                         move_to_layer_menu.AddAction(Guid.NewGuid().ToString(), layer, move_to_layer_clicked);
                    });
                move_to_layer_menu.AddSeparator();
                move_to_layer_menu.AddAction(Guid.NewGuid().ToString(), "New Layer",
                    result => {
                        // New Layer reads the selection from the level captured when the menu was
                        // built, at the moment it is clicked.
                        ReadOnlyCollection<string> ids = level.SelectedObjectIds;
                        level.PerformAddNewLayerCommand(ids);
                    });
            });

        }

        private void AddSendToDCCContextMenus(ContextMenu menu)
        {
            string[] supported_apps = _dcc_link_service.AllowedSendLevelApplications();
            // A null or empty list of allowed applications adds nothing, not even the selection
            // check.
            if (supported_apps == null || supported_apps.Length == 0)
            {
                return;
            }

            _level_editing_service.EditedLevel.Do(level =>
            {
                // Items appear only when the open level has a selection.
                if (!level.SelectedObjectIds.Any())
                    return;

                foreach (var app_name in supported_apps)
                {
                    // Each allowed application gets its own item, and the loop variable is
                    // captured per item, so each item sends to its own application.
                    menu.AddAction(Guid.NewGuid().ToString(), "Send selected level objects to " + app_name,
                        result => _dcc_link_service.StartEditLevel(app_name));
                }
            });
        }

        private IObjectExplorerViewModel CreateUnitViewModelExplorer(ReadOnlyCollection<object> objects_edited)
        {
            // Only the first edited object is examined. Null is returned when it is not a
            // UnitViewModel, or when its resource has a terrain.
            var selected_unit = objects_edited[0] as UnitViewModel;
            if(selected_unit==null)
                return null;

            Option<UnitResource> unit_resource = selected_unit.Resource;
            if (unit_resource.IsSome && unit_resource.Value.Terrain.IsSome)
                return null;

            return new UnitExplorerViewModel(_data_locator_service, _object_editing_service, _level_editing_service, selected_unit);
        }

        public void RunCurrentProject()
        {
            // Same call as the Run Project menu handler.
            _engine_service.RunProject();
        }

        private void DisposeEngineEventHandlers() {
            // Swaps in an empty collection before disposing, so a second call disposes nothing.
            // Disposal runs in reverse registration order.
            var engine_event_handlers = _engine_event_handlers;
            _engine_event_handlers = Make.ReadOnlyCollection.Empty<IDisposable>();
            engine_event_handlers.ForEachInReverse(h => h.Dispose());
        }

        /// <summary>
        /// These four public methods only forward to the toolbar created in the constructor.
        /// </summary>
        public void ShowCustomGridOption()              { _viewport_toolbar.ShowCustomGridOption(); }
        public void ShowGridOptionsContextMenu()        { _viewport_toolbar.ShowGridOptionsContextMenu(); }
        public void ShowCustomRotationOption()          { _viewport_toolbar.ShowCustomRotationOption(); }
        public void ShowRotationOptionsContextMenu()    { _viewport_toolbar.ShowRotationOptionsContextMenu(); }
    }

    // *************************************************************************
}
