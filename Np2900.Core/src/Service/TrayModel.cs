/*
 * Declares enums for the window's place and the action to take on it.
 */
namespace Np2900.Core.Service;

public enum WindowPlace { Tray, Taskbar, Shown }

public enum WindowAction { None, ShowPassive, ShowActive, ReturnToTray }
