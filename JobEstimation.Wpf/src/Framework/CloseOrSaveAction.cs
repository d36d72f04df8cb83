namespace JobEstimation.Wpf.Framework
{
    /// <summary>
    /// What the user chose in the window-closing dialog.
    /// </summary>
    public enum CloseOrSaveAction
    {
        Close,
        Cancel,
        ReturnToStartPage
    }
}
