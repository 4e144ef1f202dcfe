using System.Windows;
using System.Windows.Controls;

namespace GarveRa.WPF.Views.Templates;

/// <summary>
/// Generic banner that drives state styling and slot-in action content
/// off a single <see cref="BannerKind"/> value.
/// Every WPF process view (scan, migration, packaging, restore, update)
/// ends with a result banner — pushing the running/success/issues/failed
/// state machine into one place keeps each view from re-declaring its
/// own `*IsSuccess` / `*IsIssues` / `*IsFailed` VM properties + DataTriggers.
///
/// Usage:
/// <code>
///   &lt;templates:ProcessStatusBanner
///       BannerKind=&quot;{Binding StatusKind}&quot;
///       Title=&quot;{Binding StatusTitle}&quot;
///       Message=&quot;{Binding StatusMessage}&quot;&gt;
///       &lt;templates:ProcessStatusBanner.ActionContent&gt;
///           &lt;telerik:RadButton Command=&quot;{Binding RetryCommand}&quot;&gt;Retry&lt;/telerik:RadButton&gt;
///       &lt;/templates:ProcessStatusBanner.ActionContent&gt;
///   &lt;/templates:ProcessStatusBanner&gt;
/// </code>
/// Unknown values (empty, whitespace, future "Warning", typos) drop into
/// the "informational only" fallback — the title + message still paint
/// and every state property is false. That keeps backward compatibility
/// for any host that hasn't been wired up yet.
/// </summary>
public partial class ProcessStatusBanner : UserControl
{
    public ProcessStatusBanner()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty BannerKindProperty =
        DependencyProperty.Register(
            nameof(BannerKind),
            typeof(string),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(string.Empty, OnBannerKindChanged));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionContentProperty =
        DependencyProperty.Register(
            nameof(ActionContent),
            typeof(object),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(null));

    private static readonly DependencyPropertyKey IsRunningPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsRunning),
            typeof(bool),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsRunningProperty = IsRunningPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsSuccessPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsSuccess),
            typeof(bool),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsSuccessProperty = IsSuccessPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsIssuesPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsIssues),
            typeof(bool),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsIssuesProperty = IsIssuesPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsFailedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsFailed),
            typeof(bool),
            typeof(ProcessStatusBanner),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsFailedProperty = IsFailedPropertyKey.DependencyProperty;

    public string BannerKind
    {
        get => (string)GetValue(BannerKindProperty);
        set => SetValue(BannerKindProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public object? ActionContent
    {
        get => GetValue(ActionContentProperty);
        set => SetValue(ActionContentProperty, value);
    }

    // Read-only derived flags consumed by the XAML state DataTriggers.
    // Set via the internal `*PropertyKey` — bindings only need the
    // dependency-property getters.
    public bool IsRunning => (bool)GetValue(IsRunningProperty);
    public bool IsSuccess => (bool)GetValue(IsSuccessProperty);
    public bool IsIssues => (bool)GetValue(IsIssuesProperty);
    public bool IsFailed => (bool)GetValue(IsFailedProperty);

    /// <summary>
    /// Recomputes the four derived state flags whenever
    /// <see cref="BannerKind"/> changes. String compare is case-insensitive
    /// and trims whitespace so VM code can return any casing/padding from
    /// localisation or persisted JSON without defensive normalisation.
    /// </summary>
    private static void OnBannerKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var banner = (ProcessStatusBanner)d;
        // Null becomes empty after trimming, so all four flags turn false and the informational
        // fallback applies.
        var kind = (e.NewValue as string)?.Trim() ?? string.Empty;

        // At most one of the four flags can be true, since each compares against a different
        // literal.
        banner.SetValue(IsRunningPropertyKey, string.Equals(kind, "Running", StringComparison.OrdinalIgnoreCase));
        banner.SetValue(IsSuccessPropertyKey, string.Equals(kind, "Success", StringComparison.OrdinalIgnoreCase));
        banner.SetValue(IsIssuesPropertyKey, string.Equals(kind, "Issues", StringComparison.OrdinalIgnoreCase));
        banner.SetValue(IsFailedPropertyKey, string.Equals(kind, "Failed", StringComparison.OrdinalIgnoreCase));
    }
}
