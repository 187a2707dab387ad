namespace ObbeVan;

internal sealed partial class SystemConfigurationForm
{
    private void DeleteProfile() => throw new NotImplementedException("The System Configuration screen and its dialogs work");
}
