/*
 * Dialog button layouts and icons; defaults are OK for buttons and None for icons.
 */
namespace FendeTor.Views.Dialogs
{
    public enum DialogButtonType
    {
        OK,
        YesNo,
        Cancel,
        RecheckClose,
        RestartNowLater
    }

    public enum DialogIconType
    {
        None,
        Information,
        Warning,
        Error,
        Question
    }
}
