namespace GarveRa.WPF.Services;

/// <summary>
/// Dispose releases the single-instance claim so a later launch can become the first instance.
/// </summary>
public interface ISingleInstanceService : IDisposable
{
    /// <summary>
    /// Returns true if this is the first instance, false if this instance should exit
    /// </summary>
    bool IsSingleInstance();

    /// <summary>
    /// Brings the existing instance to foreground
    /// </summary>
    void BringExistingInstanceToForeground();
}
