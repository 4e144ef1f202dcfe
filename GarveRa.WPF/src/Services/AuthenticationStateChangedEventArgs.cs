namespace GarveRa.WPF.Services;

/// <summary>
/// Event args for authentication state changes
/// </summary>
public class AuthenticationStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// False with ErrorMessage set reports a failed sign-in rather than a sign-out.
    /// </summary>
    public bool IsAuthenticated { get; set; }
    public string? UserDisplayName { get; set; }
    public string? UserEmail { get; set; }
    public string? ErrorMessage { get; set; }
}
