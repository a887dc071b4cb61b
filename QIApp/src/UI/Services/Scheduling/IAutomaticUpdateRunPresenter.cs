namespace QI.App.UI.Services;

/// <summary>Shows the user what an automatic update run did.</summary>
public interface IAutomaticUpdateRunPresenter
{
    void Present(AutomaticUpdateRunRecord run);
}
