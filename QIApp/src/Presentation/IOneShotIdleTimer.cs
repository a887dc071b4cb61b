namespace QI.App.Presentation;

/// <summary>A timer that raises <see cref="Elapsed"/> once the delay given to <see cref="Start"/> has passed.</summary>
internal interface IOneShotIdleTimer : IDisposable
{
    event EventHandler? Elapsed;

    void Start(TimeSpan delay);

    void Stop();
}
