/*
 * Declares five plain enums: message levels, navigation kinds, view modes, parameter kinds and
 * user permissions.
 */
namespace MxScout.Core
{
    public enum MsgLevel { Info, Ok, Warning, Error }

    public enum NavKind { Folder, Layout }

    public enum ViewMode { Live, Playback }

    public enum ParamKind { Choice, Range, Text }

    /// <summary>
    /// Checked through Users.Can; PtzPanel needs Ptz before it enables camera vPTZ.
    /// </summary>
    public enum Perm
    {
        Live,
        Audio,
        Playback,
        Export,
        Ptz,
        SoftButtons,
        CameraConfig,
        ManageCameras,
        EditLayouts,
        AppSettings,
        ManageUsers,
        Exit,
    }
}
