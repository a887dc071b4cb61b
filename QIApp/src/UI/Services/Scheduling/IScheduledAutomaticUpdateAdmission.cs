namespace QI.App.UI.Services;

/// <summary>Decides whether a scheduled run may apply updates.</summary>
public interface IScheduledAutomaticUpdateAdmission
{
    bool Allows(ScheduledUpdateSelection selection);
}
