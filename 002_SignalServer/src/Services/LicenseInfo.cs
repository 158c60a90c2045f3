/*
 * Holds a licence state with an optional type and expiry and the number of trial days left. Active
 * is true only for Trial or Licensed.
 */
namespace Signal.Server.Services;

public class LicenseInfo
{
    public LicenseState State { get; set; }
    public LicenseType? Type { get; set; }
    public DateOnly? Expiry { get; set; }
    public int TrialDaysLeft { get; set; }
    public bool Active => State is LicenseState.Trial or LicenseState.Licensed;
}
