namespace BelveNex.Licensing
{
    /// <summary>
    /// Whether the licence key was found valid at the last check.
    /// </summary>
    public enum LicenseState
    {
        Invalid = 0,
        Valid
    }
}
