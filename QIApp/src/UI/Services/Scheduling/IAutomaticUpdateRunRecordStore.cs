namespace QI.App.UI.Services;

/// <summary>Keeps the record of the latest automatic update run.</summary>
public interface IAutomaticUpdateRunRecordStore
{
    Task SaveAsync(AutomaticUpdateRunRecord record, CancellationToken cancellationToken);
}
