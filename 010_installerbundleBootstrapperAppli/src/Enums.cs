namespace installer_bundle.BootstrapperApplication.Enums
{
    /// <summary>Whether detection found this bundle installed.</summary>
    public enum BurnInstallationState
    {
        NotPresent,
        Present
    }

    /// <summary>What the user chose to do: the finish screen reports it.</summary>
    public enum InstallationMode
    {
        Install,
        Modify,
        Repair,
        Uninstall
    }
}
