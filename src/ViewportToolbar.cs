/*
 * Drives the viewport toolbar's snapping menus. Two context menus list snap toggles, grid step
 * sizes, snap modes and rotation step sizes, and each item is checked from the current
 * LevelEditingService state. Every item reports back through one callback, which passes the chosen
 * item id to both the grid and the rotation handler. The handler that knows the id writes the
 * matching setting to the service, or opens a text dialog for a custom value. Settings live only
 * in LevelEditingService, so each menu rebuild reflects changes made elsewhere.
 */
using System;
using System.Globalization;
using Stingray.Foundation.Application;
using Stingray.Foundation.Host;
using Stingray.Foundation.Level;
using Stingray.Options;
using JetBrains.Annotations;

namespace Stingray.Module.LevelEditor
{
    public class ViewportToolbar
    {
        [NotNull] private readonly LevelEditingService _level_editing_service;
        [NotNull] private readonly HostService _host_service;
        [NotNull] private readonly LogService _log_service;

        public ViewportToolbar([NotNull] LevelEditingService level_editing_service,
                               [NotNull] HostService host_service,
                               [NotNull] LogService log_service)
        {
            _level_editing_service = level_editing_service;
            _host_service = host_service;
            _log_service = log_service;
        }

        /// <summary>
        /// Compares the step exactly against the five preset steps, so any other value, including
        /// one that differs from a preset only by rounding, counts as custom and is shown in the
        /// Custom item's label.
        /// </summary>
        bool IsCustomGridStep()
        {
            return !(_level_editing_service.GridStepSize.Equals(0.01) ||
                    _level_editing_service.GridStepSize.Equals(0.1) ||
                    _level_editing_service.GridStepSize.Equals(0.5) ||
                    _level_editing_service.GridStepSize.Equals(1.0) ||
                    _level_editing_service.GridStepSize.Equals(5.0));
        }

        /// <summary>
        /// Same test for the rotation presets in degrees: 30 is custom, 45 is not.
        /// </summary>
        bool IsCustomRotationGridStep()
        {
            return !(_level_editing_service.GridRotationStepSize.Equals(1.0) ||
                     _level_editing_service.GridRotationStepSize.Equals(10.0) ||
                     _level_editing_service.GridRotationStepSize.Equals(45.0) ||
                     _level_editing_service.GridRotationStepSize.Equals(90.0) ||
                     _level_editing_service.GridRotationStepSize.Equals(180.0));
        }

        /// <summary>
        /// Preset picks change only the step size and leave SnapToGrid as it is, while the three
        /// snap_to ids flip their flag to match the check-box items built in
        /// ShowGridOptionsContextMenu. Unknown ids fall through with no effect, which lets rotation
        /// ids pass through unchanged.
        /// </summary>
        void HandleToolbarGridStepContextMenuCallback(string item_id)
        {
            switch (item_id)
            {
                case "grid_step_custom_id":
                    ShowCustomGridOption();
                    break;
                case "grid_step_0_01_id":
                    _level_editing_service.GridStepSize = 0.01;
                    break;
                case "grid_step_0_1_id":
                    _level_editing_service.GridStepSize = 0.1;
                    break;
                case "grid_step_0_5_id":
                    _level_editing_service.GridStepSize = 0.5;
                    break;
                case "grid_step_1_id":
                    _level_editing_service.GridStepSize = 1;
                    break;
                case "grid_step_5_id":
                    _level_editing_service.GridStepSize = 5;
                    break;
                case "grid_snap_absolute_id":
                    _level_editing_service.SnapModeName = LevelEditingConstantNames.SnapAbsoluteName;
                    break;
                case "grid_snap_relative_id":
                    _level_editing_service.SnapModeName = LevelEditingConstantNames.SnapRelativeName;
                    break;
                case "grid_snap_to_grid_id":
                    _level_editing_service.SnapToGrid = !_level_editing_service.SnapToGrid;
                    break;
                case "grid_snap_to_surface_id":
                    _level_editing_service.SnapToSurface = !_level_editing_service.SnapToSurface;
                    break;
                case "grid_snap_to_point_id":
                    _level_editing_service.SnapToPoint = !_level_editing_service.SnapToPoint;
                    break;
            }
        }

        /// <summary>
        /// Unlike the grid presets, each rotation preset also turns SnapToRotationGrid on, so
        /// picking a step always enables rotation snapping.
        /// </summary>
        void HandleToolbarRotationStepCallback(string item_id)
        {
            switch (item_id)
            {
                case "rotation_grid_step_custom_id":
                    ShowCustomRotationOption();
                    break;
                case "rotation_grid_step_1_id":
                    _level_editing_service.SnapToRotationGrid = true;
                    _level_editing_service.GridRotationStepSize = 1;
                    break;
                case "rotation_grid_step_10_id":
                    _level_editing_service.SnapToRotationGrid = true;
                    _level_editing_service.GridRotationStepSize = 10;
                    break;
                case "rotation_grid_step_45_id":
                    _level_editing_service.SnapToRotationGrid = true;
                    _level_editing_service.GridRotationStepSize = 45;
                    break;
                case "rotation_grid_step_90_id":
                    _level_editing_service.SnapToRotationGrid = true;
                    _level_editing_service.GridRotationStepSize = 90;
                    break;
                case "rotation_grid_step_180_id":
                    _level_editing_service.SnapToRotationGrid = true;
                    _level_editing_service.GridRotationStepSize = 180;
                    break;
            }
        }

        /// <summary>
        /// Both handlers see every id, but the two id sets do not overlap, so at most one of them
        /// acts. Any exception thrown while applying a setting is logged as an error instead of
        /// escaping to the menu host.
        /// </summary>
        public void ViewportToolbarContextMenuCallback(ContextMenuResult result)
        {
            if (result == null)
                throw new ArgumentNullException("result");

            try
            {
                HandleToolbarGridStepContextMenuCallback(result.ItemId);
                HandleToolbarRotationStepCallback(result.ItemId);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, through the {0} placeholder.
                _log_service.AddMessage(LogMessageType.Error, "Viewport toolbar error:\n{0}", e.Message);
            }
        }

		public void ShowCustomGridOption()
		{
			// The dialog starts from the current step formatted in the current culture, and
			// double.TryParse reads input back in that same culture.
			_host_service.OpenModalTextInputDialog(
				"Enter a grid step size in meters",
				(accepted, value_option) =>
				{
					if (!accepted) return;
					value_option.Do(value =>
					{
						double parsed_value;
						// Text that does not parse as a double is dropped, leaving both SnapToGrid
						// and the step unchanged; a parsed value also enables grid snapping.
						if (double.TryParse(value, out parsed_value))
						{
							_level_editing_service.SnapToGrid = true;
							_level_editing_service.GridStepSize = parsed_value;
						}
					});
				},
				Option.Some(""),
				_level_editing_service.GridStepSize.ToString(CultureInfo.CurrentCulture),
				v => DialogServiceHelper.ValidateInputIsDouble(v, 0.0)
				);
		}

        public void ShowGridOptionsContextMenu()
        {
			var menu_handle = _host_service.CreateContextMenu();
            menu_handle.DismissOnMouseLeave = true;

            // Read once, so every item's checked state and the Custom label come from the same
            // snapshot.
            bool is_custom_grid_step = IsCustomGridStep();
            double current_step = _level_editing_service.GridStepSize;

            menu_handle.AddAction("grid_snap_to_point_id", "Snap To Point", ViewportToolbarContextMenuCallback, true, true, _level_editing_service.SnapToPoint);
            menu_handle.AddAction("grid_snap_to_surface_id", "Snap To Surface", ViewportToolbarContextMenuCallback, true, true, _level_editing_service.SnapToSurface);
            menu_handle.AddAction("grid_snap_to_grid_id", "Snap To Grid", ViewportToolbarContextMenuCallback, true, true, _level_editing_service.SnapToGrid);
            menu_handle.AddSeparator();
            // Items sharing group_grid_step_size form one group, and at most one of them is
            // checked, because the current step matches either one preset or the custom test.
            menu_handle.AddGroupAction("grid_step_0_01_id", "0.01", ViewportToolbarContextMenuCallback, "group_grid_step_size", true, 0.01.Equals(current_step));
            menu_handle.AddGroupAction("grid_step_0_1_id", "0.1", ViewportToolbarContextMenuCallback, "group_grid_step_size", true, 0.1.Equals(current_step));
            menu_handle.AddGroupAction("grid_step_0_5_id", "0.5", ViewportToolbarContextMenuCallback, "group_grid_step_size", true, 0.5.Equals(current_step));
            menu_handle.AddGroupAction("grid_step_1_id", "1m", ViewportToolbarContextMenuCallback, "group_grid_step_size", true, 1.0.Equals(current_step));
            menu_handle.AddGroupAction("grid_step_5_id", "5m", ViewportToolbarContextMenuCallback, "group_grid_step_size", true, 5.0.Equals(current_step));
            // The label shows the current value only for a custom step, e.g. a step of 0.25 gives
            // "Custom (0.25) ..." while 0.5 gives "Custom ...". Invariant culture keeps the
            // decimal point fixed in the label.
            menu_handle.AddGroupAction("grid_step_custom_id", string.Format(CultureInfo.InvariantCulture, "Custom{0} ...", is_custom_grid_step ? string.Format(CultureInfo.InvariantCulture, " ({0})", current_step) : ""), ViewportToolbarContextMenuCallback, "group_grid_step_size", true, is_custom_grid_step);
            menu_handle.AddSeparator();
            // Snap mode is a separate group, checked by comparing the service's mode name with the
            // two constants.
            menu_handle.AddGroupAction("grid_snap_absolute_id", "Absolute", ViewportToolbarContextMenuCallback, "group_grid_snap_mode", true, _level_editing_service.SnapModeName == LevelEditingConstantNames.SnapAbsoluteName);
            menu_handle.AddGroupAction("grid_snap_relative_id", "Relative", ViewportToolbarContextMenuCallback, "group_grid_snap_mode", true, _level_editing_service.SnapModeName == LevelEditingConstantNames.SnapRelativeName);
			_host_service.Show(menu_handle);
        }

		public void ShowCustomRotationOption()
		{
			// Mirrors ShowCustomGridOption for degrees, using the current rotation step as the
			// dialog's starting text.
			_host_service.OpenModalTextInputDialog(
				"Enter a rotation grid step size in degree",
				(accepted, value_option) =>
				{
					if (!accepted) return;

					value_option.Do(value =>
					{
						double parsed_value;
						double.TryParse(value, out parsed_value);

						// A submitted value enables rotation snapping along with setting the step.
						_level_editing_service.SnapToRotationGrid = true;
						_level_editing_service.GridRotationStepSize = parsed_value;
					});
				},
				Option.Some(""),
				_level_editing_service.GridRotationStepSize.ToString(CultureInfo.CurrentCulture),
				v => DialogServiceHelper.ValidateInputIsDouble(v, 0.0)
				);
		}

        public void ShowRotationOptionsContextMenu()
        {
			var menu_handle = _host_service.CreateContextMenu();
            menu_handle.DismissOnMouseLeave = true;

            // Built fresh on each call, like the grid menu, so checked states follow the service's
            // current rotation step.
            bool is_custom_rotation_grid_step = IsCustomRotationGridStep();
            double current_step = _level_editing_service.GridRotationStepSize;

            // Here the custom item comes first, above a separator, with a degree sign in its
            // label, e.g. 22.5 gives "Custom (22.5°) ...". This menu has no snap toggles or snap
            // modes.
            menu_handle.AddGroupAction("rotation_grid_step_custom_id", string.Format(CultureInfo.InvariantCulture, "Custom{0} ...", is_custom_rotation_grid_step ? string.Format(CultureInfo.InvariantCulture, " ({0}°)", current_step) : ""), ViewportToolbarContextMenuCallback, "group_rotation_step", true, is_custom_rotation_grid_step);
            menu_handle.AddSeparator();
            menu_handle.AddGroupAction("rotation_grid_step_1_id", "1°", ViewportToolbarContextMenuCallback, "group_rotation_step", true, 1.0.Equals(current_step));
            menu_handle.AddGroupAction("rotation_grid_step_10_id", "10°", ViewportToolbarContextMenuCallback, "group_rotation_step", true, 10.0.Equals(current_step));
            menu_handle.AddGroupAction("rotation_grid_step_45_id", "45°", ViewportToolbarContextMenuCallback, "group_rotation_step", true, 45.0.Equals(current_step));
            menu_handle.AddGroupAction("rotation_grid_step_90_id", "90°", ViewportToolbarContextMenuCallback, "group_rotation_step", true, 90.0.Equals(current_step));
            menu_handle.AddGroupAction("rotation_grid_step_180_id", "180°", ViewportToolbarContextMenuCallback, "group_rotation_step", true, 180.0.Equals(current_step));
			_host_service.Show(menu_handle);
        }
    }
}
