/*
 * Control kinds that a parameter or table column may prefer. Each has a fixed numeric value, from
 * 0 for None to 13.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    public enum ControlType
    {
        None = 0,
        EditBox = 1,
        Button = 2,
        PushButton = 3,
        IpEditBox = 4,
        LedDisplay = 5,
        RadioButton = 6,
        CheckBox = 7,
        ListBox = 8,
        ComboBox = 9,
        PasswordBox = 10,
        HyperlinkButton = 11,
        DynamicStringComboBox = 12,
        DynamicStringListControl = 13
    }
}
