namespace OutlookAddIn2010
{
    /// <summary>
    /// The buttons whose use the user's rights decide. The order is the order of the flags in the
    /// registry value ButtonsRestrictions, and the values index the status arrays.
    /// </summary>
    public enum ButtonName
    {
        CALL,
        VIDEOCALL,
        SHARING,
        IM,
        HANGUP,
        CREATEBUBBLE,
        INSERTBUBBLE
    }
}
