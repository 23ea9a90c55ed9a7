namespace ManageLegion.Source.App
{
    /// <summary>
    /// The window's themes; MainWindow applies the one chosen in the settings.
    /// </summary>
    public enum Theme
    {
        Light,
        Dark,
    }
}
