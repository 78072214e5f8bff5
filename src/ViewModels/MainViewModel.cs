/*
 * Holds all state behind the main window: sign-in by one-time code, subscription and IP
 * registration, DNS connect and disconnect, latency, support tickets, domain requests, and
 * maintenance and announcement banners. Each piece of state is a property that raises change
 * notifications through SetField. Commands built in the constructor call async methods that reach
 * the API client. Server responses flow through UpdateDnsConfig and ApplyProfileValues, so login,
 * refresh, registration and connect all fill the same properties. _token together with
 * IsAuthenticated gates every server call, _config supplies the DNS addresses used for connect and
 * ping, and InitializeAsync is meant to run before the other methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AlbeZo.Windows.Models;
using AlbeZo.Windows.Services;

namespace AlbeZo.Windows.ViewModels;

/// <summary>
/// Derived read-only properties such as HasOtpHint or IpBadgeText have no backing field, so the
/// setters of the fields they read raise their change events by hand, and busy flags call
/// RaiseCanExecuteChanged so that command buttons re-evaluate.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly INitroApiClient _apiClient;
    private readonly ISessionStore _sessionStore;
    private readonly IDnsAdapterService _dnsAdapter;
    private readonly IPingService _pingService;
    /// <summary>
    /// The reference is readonly but the object is changed in place: UpdateDnsConfig overwrites its
    /// DNS addresses and InitializeAsync applies remote links and the bot username to it.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Called by every link command with a URL from _config or the announcement; its bool result is
    /// ignored, and a constructor argument can replace the default browser launcher.
    /// </summary>
    private readonly Func<string, bool> _openUrl;
    /// <summary>
    /// The initial IpStatusText, shown until a manual or automatic registration writes a
    /// timestamped message; ClearLocalSession does not restore it.
    /// </summary>
    private const string DefaultIpStatusMessage = "بررسی خودکار و ثبت تغییرات شبکه هر ۳۰ ثانیه فعال است.";

    /// <summary>
    /// Bearer value passed to every authenticated API call, loaded from the session store or set
    /// after OTP verification; null or blank means signed out, and ClearLocalSession nulls it.
    /// </summary>
    private string? _token;
    /// <summary>
    /// UTC moment the DNS was applied; TickSecond measures elapsed time from it, and every restore
    /// path sets it back to null.
    /// </summary>
    private DateTime? _connectedAtUtc;

    private bool _isAuthenticated;
    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set => SetField(ref _isAuthenticated, value);
    }

    private string _phoneInput = string.Empty;
    public string PhoneInput
    {
        get => _phoneInput;
        set => SetField(ref _phoneInput, value);
    }

    private string _otpCodeInput = string.Empty;
    public string OtpCodeInput
    {
        get => _otpCodeInput;
        set => SetField(ref _otpCodeInput, value);
    }

    private bool _isOtpStep;
    public bool IsOtpStep
    {
        get => _isOtpStep;
        private set => SetField(ref _isOtpStep, value);
    }

    private string? _otpHint;
    public string? OtpHint
    {
        get => _otpHint;
        private set
        {
            // Only an actual change raises HasOtpHint, since SetField returns false when the new
            // value equals the old one.
            if (SetField(ref _otpHint, value)) OnPropertyChanged(nameof(HasOtpHint));
        }
    }

    public bool HasOtpHint => !string.IsNullOrWhiteSpace(OtpHint);

    private int _otpCooldownSeconds;
    /// <summary>
    /// Set to 30 after a code is requested and lowered by one per TickSecond call; each change
    /// re-evaluates RequestOtpCommand, so 30 calls later it reaches 0 and the resend button enables
    /// again.
    /// </summary>
    public int OtpCooldownSeconds
    {
        get => _otpCooldownSeconds;
        private set
        {
            if (SetField(ref _otpCooldownSeconds, value))
            {
                OnPropertyChanged(nameof(OtpCooldownLabel));
                RequestOtpCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shows the remaining seconds while the countdown is above zero and a plain resend label at
    /// zero.
    /// </summary>
    public string OtpCooldownLabel => OtpCooldownSeconds > 0 ? $"ارسال مجدد تا {OtpCooldownSeconds} ثانیه دیگر" : "ارسال مجدد کد";

    private bool _authBusy;
    /// <summary>
    /// True while a request or verify call is in flight, which disables both auth commands so one
    /// code cannot be sent or checked twice at the same time.
    /// </summary>
    public bool AuthBusy
    {
        get => _authBusy;
        private set
        {
            if (SetField(ref _authBusy, value))
            {
                RequestOtpCommand.RaiseCanExecuteChanged();
                VerifyOtpCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string? _authError;
    public string? AuthError
    {
        get => _authError;
        private set
        {
            if (SetField(ref _authError, value)) OnPropertyChanged(nameof(HasAuthError));
        }
    }

    public bool HasAuthError => !string.IsNullOrWhiteSpace(AuthError);

    private string _displayName = "کاربر پینگ‌راه";
    public string DisplayName
    {
        get => _displayName;
        private set => SetField(ref _displayName, value);
    }

    /// <summary>
    /// FREE exists only as the starting value; ApplyProfileValues always replaces it with EXPIRED,
    /// TRIAL or PRO once any profile arrives.
    /// </summary>
    private string _planBadgeText = "FREE";
    public string PlanBadgeText
    {
        get => _planBadgeText;
        private set => SetField(ref _planBadgeText, value);
    }

    /// <summary>
    /// Style key for the badge; ApplyProfileValues writes one of violet, danger or emerald.
    /// </summary>
    private string _planBadgeKind = "violet";
    public string PlanBadgeKind
    {
        get => _planBadgeKind;
        private set => SetField(ref _planBadgeKind, value);
    }

    private string _remainingText = "در حال بررسی...";
    public string RemainingText
    {
        get => _remainingText;
        private set => SetField(ref _remainingText, value);
    }

    private bool _isSubscriptionActive;
    public bool IsSubscriptionActive
    {
        get => _isSubscriptionActive;
        private set => SetField(ref _isSubscriptionActive, value);
    }

    /// <summary>
    /// The dash is a placeholder that ClearLocalSession restores on sign-out; ApplyProfileValues
    /// replaces it only with a non-blank address.
    /// </summary>
    private string _currentIp = "—";
    public string CurrentIp
    {
        get => _currentIp;
        private set => SetField(ref _currentIp, value);
    }

    private bool _isCurrentIpRegistered;
    public bool IsCurrentIpRegistered
    {
        get => _isCurrentIpRegistered;
        private set
        {
            if (SetField(ref _isCurrentIpRegistered, value)) OnPropertyChanged(nameof(IpBadgeText));
        }
    }

    public string IpBadgeText => IsCurrentIpRegistered ? "همگام و مجاز" : "نیازمند ثبت";

    private bool _isPublicIp;
    /// <summary>
    /// Together with IsCurrentIpRegistered this decides whether connect and the automatic check
    /// register the address before going on.
    /// </summary>
    public bool IsPublicIp
    {
        get => _isPublicIp;
        private set => SetField(ref _isPublicIp, value);
    }

    private bool _ipBusy;
    /// <summary>
    /// One flag shared by RefreshProfileAsync, RegisterIpAsync and RunAutoIpCheckAsync; it disables
    /// both IP commands, and only the automatic check also returns early when it is already set.
    /// </summary>
    public bool IpBusy
    {
        get => _ipBusy;
        private set
        {
            if (SetField(ref _ipBusy, value))
            {
                RegisterIpCommand.RaiseCanExecuteChanged();
                RefreshIpCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _ipStatusText = DefaultIpStatusMessage;
    public string IpStatusText
    {
        get => _ipStatusText;
        private set => SetField(ref _ipStatusText, value);
    }

    private DateTime? _lastSyncedAt;
    public DateTime? LastSyncedAt
    {
        get => _lastSyncedAt;
        private set => SetField(ref _lastSyncedAt, value);
    }

    private ConnectionState _connectionState = ConnectionState.Disconnected;
    /// <summary>
    /// Besides itself, a change notifies the three derived properties and the connect command,
    /// whose CanExecute is false while Connecting.
    /// </summary>
    public ConnectionState ConnectionState
    {
        get => _connectionState;
        private set
        {
            if (SetField(ref _connectionState, value))
            {
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(IsConnecting));
                OnPropertyChanged(nameof(OrbTitle));
                OnPropertyChanged(nameof(ConnectionStateName));
                ToggleConnectCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsConnected => _connectionState == ConnectionState.Connected;
    public bool IsConnecting => _connectionState == ConnectionState.Connecting;
    /// <summary>
    /// The enum name as text, for example Connected, for bindings that compare strings.
    /// </summary>
    public string ConnectionStateName => ConnectionState.ToString();
    public string OrbTitle => ConnectionState switch
    {
        ConnectionState.Connected => "متصل شد",
        ConnectionState.Connecting => "در حال اتصال...",
        _ => "اتصال"
    };

    private string _sessionDurationText = "00:00:00";
    public string SessionDurationText
    {
        get => _sessionDurationText;
        private set => SetField(ref _sessionDurationText, value);
    }

    public string ActiveDnsSummary => _config.PrimaryDns + "  •  " + _config.SecondaryDns;

    public string PrimaryDns => _config.PrimaryDns;
    public string SecondaryDns => _config.SecondaryDns;

    private int? _pingMs;
    public int? PingMs
    {
        get => _pingMs;
        private set
        {
            if (SetField(ref _pingMs, value))
            {
                OnPropertyChanged(nameof(PingDisplayText));
                OnPropertyChanged(nameof(PingLevel));
            }
        }
    }

    public string PingDisplayText => PingMs is null ? "-- ms" : $"{PingMs} ms";

    /// <summary>
    /// Arms are tested top down: null gives warn, 0 to 95 gives good, 96 to 175 gives warn, and
    /// above that bad; for example 120 gives warn and 200 gives bad.
    /// </summary>
    public string PingLevel => PingMs switch
    {
        null => "warn",
        <= 95 => "good",
        <= 175 => "warn",
        _ => "bad"
    };

    private bool _pingBusy;
    /// <summary>
    /// Guards RefreshPingAsync against overlapping measurements and disables the refresh command
    /// while one runs.
    /// </summary>
    public bool PingBusy
    {
        get => _pingBusy;
        private set
        {
            if (SetField(ref _pingBusy, value)) RefreshPingCommand.RaiseCanExecuteChanged();
        }
    }

    private string? _toastMessage;
    /// <summary>
    /// HasToast becomes true with any non-blank message; DismissToastCommand clears it by setting
    /// null.
    /// </summary>
    public string? ToastMessage
    {
        get => _toastMessage;
        private set
        {
            if (SetField(ref _toastMessage, value)) OnPropertyChanged(nameof(HasToast));
        }
    }

    private string _toastKind = "info";
    public string ToastKind
    {
        get => _toastKind;
        private set => SetField(ref _toastKind, value);
    }

    public bool HasToast => !string.IsNullOrWhiteSpace(ToastMessage);

    private bool _isSupportModalOpen;
    /// <summary>
    /// Public setter so the view and CloseSupportModalCommand can close the modal directly.
    /// </summary>
    public bool IsSupportModalOpen
    {
        get => _isSupportModalOpen;
        set => SetField(ref _isSupportModalOpen, value);
    }

    private string _ticketSubject = string.Empty;
    public string TicketSubject
    {
        get => _ticketSubject;
        set => SetField(ref _ticketSubject, value);
    }

    /// <summary>
    /// Passed unchanged to CreateTicketAsync; the view is expected to bind it to a department key.
    /// </summary>
    private string _ticketDepartment = "technical";
    public string TicketDepartment
    {
        get => _ticketDepartment;
        set => SetField(ref _ticketDepartment, value);
    }

    private string _ticketMessage = string.Empty;
    public string TicketMessage
    {
        get => _ticketMessage;
        set => SetField(ref _ticketMessage, value);
    }

    private bool _ticketsBusy;
    public bool TicketsBusy
    {
        get => _ticketsBusy;
        private set { if (SetField(ref _ticketsBusy, value)) RefreshTicketsCommand.RaiseCanExecuteChanged(); }
    }

    private bool _ticketSubmitting;
    public bool TicketSubmitting
    {
        get => _ticketSubmitting;
        private set { if (SetField(ref _ticketSubmitting, value)) SubmitTicketCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// LoadTicketsAsync refills it only after a successful fetch, SubmitTicketAsync puts new
    /// tickets at index 0, and ClearLocalSession empties it on sign-out.
    /// </summary>
    public ObservableCollection<SupportTicketDto> Tickets { get; } = new();

    private string? _ticketFeedback;
    public string? TicketFeedback
    {
        get => _ticketFeedback;
        private set
        {
            if (SetField(ref _ticketFeedback, value)) OnPropertyChanged(nameof(HasTicketFeedback));
        }
    }

    public bool HasTicketFeedback => !string.IsNullOrWhiteSpace(TicketFeedback);

    // Domain request
    private string _domainRequestInput = string.Empty;
    /// <summary>
    /// Raw text from the view; SubmitDomainRequestAsync trims it, requires at least three
    /// characters, and clears it after a successful send.
    /// </summary>
    public string DomainRequestInput
    {
        get => _domainRequestInput;
        set => SetField(ref _domainRequestInput, value);
    }

    private bool _domainRequestSubmitting;
    public bool DomainRequestSubmitting
    {
        get => _domainRequestSubmitting;
        private set { if (SetField(ref _domainRequestSubmitting, value)) SubmitDomainRequestCommand.RaiseCanExecuteChanged(); }
    }

    private string? _domainRequestFeedback;
    public string? DomainRequestFeedback
    {
        get => _domainRequestFeedback;
        private set { if (SetField(ref _domainRequestFeedback, value)) OnPropertyChanged(nameof(HasDomainRequestFeedback)); }
    }

    public bool HasDomainRequestFeedback => !string.IsNullOrWhiteSpace(DomainRequestFeedback);

    // Maintenance
    private bool _isMaintenanceActive;
    /// <summary>
    /// Set only by ApplyMaintenanceConfig, which reads the public config during InitializeAsync.
    /// </summary>
    public bool IsMaintenanceActive
    {
        get => _isMaintenanceActive;
        private set => SetField(ref _isMaintenanceActive, value);
    }

    private string _maintenanceTitle = string.Empty;
    public string MaintenanceTitle
    {
        get => _maintenanceTitle;
        private set => SetField(ref _maintenanceTitle, value);
    }

    private string _maintenanceMessage = string.Empty;
    public string MaintenanceMessage
    {
        get => _maintenanceMessage;
        private set => SetField(ref _maintenanceMessage, value);
    }

    private string _maintenanceEta = string.Empty;
    public string MaintenanceEta
    {
        get => _maintenanceEta;
        private set { if (SetField(ref _maintenanceEta, value)) OnPropertyChanged(nameof(HasMaintenanceEta)); }
    }

    public bool HasMaintenanceEta => !string.IsNullOrWhiteSpace(MaintenanceEta);

    // Announcement
    private bool _isAnnouncementVisible;
    /// <summary>
    /// Set only by ApplyAnnouncementConfig and DismissAnnouncement.
    /// </summary>
    public bool IsAnnouncementVisible
    {
        get => _isAnnouncementVisible;
        private set => SetField(ref _isAnnouncementVisible, value);
    }

    private string _announcementTitle = string.Empty;
    public string AnnouncementTitle
    {
        get => _announcementTitle;
        private set => SetField(ref _announcementTitle, value);
    }

    private string _announcementBody = string.Empty;
    public string AnnouncementBody
    {
        get => _announcementBody;
        private set => SetField(ref _announcementBody, value);
    }

    // Maps announcement type (info | warning | promo | urgent) to a badge kind.
    private string _announcementType = "info";
    public string AnnouncementType
    {
        get => _announcementType;
        private set => SetField(ref _announcementType, value);
    }

    private string _announcementCtaText = string.Empty;
    public string AnnouncementCtaText
    {
        get => _announcementCtaText;
        private set
        {
            if (SetField(ref _announcementCtaText, value))
                OnPropertyChanged(nameof(HasAnnouncementCta));
        }
    }

    /// <summary>
    /// Not bindable and raises no event; ApplyAnnouncementConfig writes it before
    /// AnnouncementCtaText so that the text setter's HasAnnouncementCta notification already sees
    /// the new URL.
    /// </summary>
    private string _announcementCtaUrl = string.Empty;

    public bool HasAnnouncementCta =>
        !string.IsNullOrWhiteSpace(AnnouncementCtaText) && !string.IsNullOrWhiteSpace(_announcementCtaUrl);

    private bool _announcementDismissible = true;
    public bool AnnouncementDismissible
    {
        get => _announcementDismissible;
        private set => SetField(ref _announcementDismissible, value);
    }

    /// <summary>
    /// Text file holding the highest announcement version the user dismissed, as a plain integer.
    /// </summary>
    private readonly string _dismissedAnnouncementFile;
    /// <summary>
    /// Stays 0 until an announcement passes every filter in ApplyAnnouncementConfig;
    /// DismissAnnouncement writes nothing while it is 0.
    /// </summary>
    private int _currentAnnouncementVersion;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncRelayCommand RequestOtpCommand { get; }
    public AsyncRelayCommand VerifyOtpCommand { get; }
    public RelayCommand EditPhoneCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public AsyncRelayCommand RegisterIpCommand { get; }
    public AsyncRelayCommand RefreshIpCommand { get; }
    public AsyncRelayCommand ToggleConnectCommand { get; }
    public AsyncRelayCommand RefreshPingCommand { get; }
    public AsyncRelayCommand EmergencyRestoreDnsCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand OpenPlansCommand { get; }
    public RelayCommand OpenTelegramCommand { get; }
    public RelayCommand OpenTelegramChannelCommand { get; }
    public RelayCommand DismissAnnouncementCommand { get; }
    public RelayCommand OpenAnnouncementCtaCommand { get; }
    public AsyncRelayCommand OpenSupportModalCommand { get; }
    public RelayCommand CloseSupportModalCommand { get; }
    public AsyncRelayCommand SubmitTicketCommand { get; }
    public AsyncRelayCommand RefreshTicketsCommand { get; }
    public AsyncRelayCommand SubmitDomainRequestCommand { get; }
    public RelayCommand DismissToastCommand { get; }

    public MainViewModel(
        INitroApiClient apiClient,
        ISessionStore sessionStore,
        IDnsAdapterService dnsAdapter,
        IPingService pingService,
        AppConfig config,
        Func<string, bool>? openUrl = null,
        string? announcementStateDirectory = null)
    {
        _apiClient = apiClient;
        _sessionStore = sessionStore;
        _dnsAdapter = dnsAdapter;
        _pingService = pingService;
        _config = config;
        _openUrl = openUrl ?? BrowserLauncher.OpenHttpsUrl;
        // With no override, the dismissed-announcement file is stored under the user's roaming
        // AppData in a AlbeZo folder.
        var stateDir = string.IsNullOrWhiteSpace(announcementStateDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlbeZo")
            : announcementStateDirectory;
        _dismissedAnnouncementFile = Path.Combine(stateDir, "dismissed_announcement.txt");

        // Enabled only when no auth call is running and the cooldown is at zero; the AuthBusy and
        // OtpCooldownSeconds setters trigger the re-check.
        RequestOtpCommand = new AsyncRelayCommand(RequestOtpAsync, () => !AuthBusy && !(OtpCooldownSeconds > 0));
        VerifyOtpCommand = new AsyncRelayCommand(VerifyOtpAsync, () => !AuthBusy);
        // Returns to phone entry and drops the typed code, hint and error, but keeps PhoneInput so
        // the number can be edited.
        EditPhoneCommand = new RelayCommand(() =>
        {
            IsOtpStep = false;
            OtpCodeInput = string.Empty;
            OtpHint = null;
            AuthError = null;
        });
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        // The manual path passes autoTriggered false, so success and failure toasts are shown.
        RegisterIpCommand = new AsyncRelayCommand(() => RegisterIpAsync(autoTriggered: false), () => !IpBusy);
        // Refreshes the profile without registering; it shares the IpBusy gate with registration.
        RefreshIpCommand = new AsyncRelayCommand(RefreshProfileAsync, () => !IpBusy);
        ToggleConnectCommand = new AsyncRelayCommand(ToggleConnectAsync, () => ConnectionState != ConnectionState.Connecting);
        RefreshPingCommand = new AsyncRelayCommand(RefreshPingAsync, () => !PingBusy);
        // Restores DNS unconditionally, whatever ConnectionState says.
        EmergencyRestoreDnsCommand = new AsyncRelayCommand(RestoreDnsManualAsync);
        OpenWebsiteCommand = new RelayCommand(() => _openUrl(_config.WebsiteUrl));
        OpenPlansCommand = new RelayCommand(() => _openUrl(_config.PlansUrl));
        OpenTelegramCommand = new RelayCommand(() => _openUrl(_config.TelegramBotUrl));
        OpenTelegramChannelCommand = new RelayCommand(() => _openUrl(_config.TelegramChannelUrl));
        DismissAnnouncementCommand = new RelayCommand(DismissAnnouncement);
        // Silently does nothing when the announcement has no URL.
        OpenAnnouncementCtaCommand = new RelayCommand(() =>
        {
            if (!string.IsNullOrWhiteSpace(_announcementCtaUrl))
            {
                _openUrl(_announcementCtaUrl);
            }
        });
        OpenSupportModalCommand = new AsyncRelayCommand(OpenSupportModalAsync);
        CloseSupportModalCommand = new RelayCommand(() => IsSupportModalOpen = false);
        SubmitTicketCommand = new AsyncRelayCommand(SubmitTicketAsync, () => !TicketSubmitting);
        RefreshTicketsCommand = new AsyncRelayCommand(LoadTicketsAsync, () => !TicketsBusy);
        SubmitDomainRequestCommand = new AsyncRelayCommand(SubmitDomainRequestAsync, () => !DomainRequestSubmitting);
        DismissToastCommand = new RelayCommand(() => ToastMessage = null);
    }

    /// <summary>
    /// Order matters: a leftover DNS backup is restored first, then the public config sets DNS,
    /// links and banners, then a ping starts, and the stored session is loaded last.
    /// </summary>
    public async Task InitializeAsync()
    {
        // A backup still present at startup belongs to an earlier run that never restored it, so
        // it is put back before new DNS values are applied.
        if (_dnsAdapter.HasPendingBackup())
        {
            var restore = await _dnsAdapter.RestoreDnsAsync();
            if (restore.Success)
            {
                ShowToast("تنظیمات DNS از نشست قبلی به صورت ایمن بازگردانی شد.", "info");
            }
        }

        try
        {
            var publicConfig = await _apiClient.GetPublicConfigAsync();
            // Applies server DNS addresses before the ping below, so latency is measured against
            // the updated primary.
            UpdateDnsConfig(publicConfig.DnsServers);
            _config.UpdateTelegramBot(publicConfig.PaymentMethods?.TelegramBotUsername);
            _config.ApplyRemoteLinks(publicConfig.Links);
            ApplyMaintenanceConfig(publicConfig.Maintenance);
            ApplyAnnouncementConfig(publicConfig.Announcement);
            if (!string.IsNullOrWhiteSpace(publicConfig.DetectedIp))
            {
                CurrentIp = publicConfig.DetectedIp!;
            }
        }
        catch
        {
            // Startup tolerates offline launch and keeps fallback DNS profile.
        }

        // Not awaited, so the ping runs alongside session loading and startup does not wait for
        // it.
        _ = RefreshPingAsync();

        var session = _sessionStore.Load();
        // A missing session or a blank token leaves the app on the login screen with no profile
        // call.
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
        {
            IsAuthenticated = false;
            return;
        }

        _token = session.Token;
        // Falls back to the phone number when the stored name is blank, the same rule
        // VerifyOtpAsync uses when saving.
        DisplayName = string.IsNullOrWhiteSpace(session.DisplayName) ? session.Phone : session.DisplayName;
        PhoneInput = session.Phone;
        IsAuthenticated = true;
        // Validates the stored token; a 401 here goes through HandleSessionExpiredAsync and signs
        // the user out.
        await RefreshProfileAsync();
    }

    public async Task RequestOtpAsync()
    {
        AuthError = null;
        // Trims before the blank check, so input made only of spaces is rejected without calling
        // the server.
        var phone = (PhoneInput ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            AuthError = "لطفاً شماره موبایل خود را وارد کنید.";
            return;
        }

        AuthBusy = true;
        try
        {
            var result = await _apiClient.RequestOtpAsync(phone);
            // Takes the phone number as the server returns it when present, so verification later
            // sends that form.
            PhoneInput = result.Phone ?? phone;
            OtpHint = result.TestOtpHint;
            IsOtpStep = true;
            // Starts the cooldown only after a successful request; a failure leaves the button
            // free for an immediate retry.
            OtpCooldownSeconds = 30;
        }
        catch (Exception ex)
        {
            // Server and network failures are shown as the exception text in the auth error area
            // rather than as a toast.
            AuthError = ex.Message;
        }
        finally
        {
            AuthBusy = false;
        }
    }

    public async Task VerifyOtpAsync()
    {
        AuthError = null;
        var phone = (PhoneInput ?? string.Empty).Trim();
        var code = (OtpCodeInput ?? string.Empty).Trim();
        // Requires exactly six characters, all digits: "12345" fails on length and "12a456" fails
        // on the letter; char.IsDigit also accepts other Unicode decimal digits.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            AuthError = "کد تایید ۶ رقمی را به صورت کامل وارد کنید.";
            return;
        }

        AuthBusy = true;
        try
        {
            var verify = await _apiClient.VerifyOtpAsync(phone, code, "PingRah Windows");
            // A response can fail without an exception, via Ok false or a blank token; the server
            // error text is used when present.
            if (!verify.Ok || string.IsNullOrWhiteSpace(verify.Token))
            {
                AuthError = verify.Error ?? "ورود ناموفق بود؛ لطفاً دوباره تلاش کنید.";
                return;
            }

            _token = verify.Token;
            var name = verify.User?.DisplayName;
            var normalizedPhone = verify.User?.Phone ?? phone;
            // The saved session keeps the server's form of the phone number and uses it as the
            // display name when the user has none.
            var session = new StoredSession(_token, normalizedPhone, string.IsNullOrWhiteSpace(name) ? normalizedPhone : name);
            _sessionStore.Save(session);

            UpdateDnsConfig(verify.DnsServers);
            // Fills subscription, IP and badge properties from the verify response, so no separate
            // profile call is needed after login.
            ApplyProfileValues(
                verify.User,
                verify.Subscription,
                verify.CurrentIp,
                verify.IsPublicIp,
                verify.IsCurrentIpRegistered);

            OtpCodeInput = string.Empty;
            OtpHint = null;
            IsOtpStep = false;
            // Set after the profile values are applied, so the signed-in view starts with
            // subscription and IP already filled.
            IsAuthenticated = true;
            ShowToast("با موفقیت وارد حساب پینگ‌راه شدید.", "success");
        }
        catch (Exception ex)
        {
            AuthError = ex.Message;
        }
        finally
        {
            AuthBusy = false;
        }
    }

    /// <summary>
    /// DNS is restored before the server logout, and the local session is cleared last.
    /// </summary>
    public async Task LogoutAsync()
    {
        // Also restores when a backup exists while not Connected, covering a failed or interrupted
        // earlier apply.
        if (ConnectionState == ConnectionState.Connected || _dnsAdapter.HasPendingBackup())
        {
            await _dnsAdapter.RestoreDnsAsync();
            _connectedAtUtc = null;
            SessionDurationText = "00:00:00";
            ConnectionState = ConnectionState.Disconnected;
        }

        if (!string.IsNullOrWhiteSpace(_token))
        {
            await _apiClient.LogoutAsync(_token!);
        }

        ClearLocalSession();
    }

    public async Task RefreshProfileAsync()
    {
        // Quietly returns when signed out, which makes RefreshIpCommand a no-op on the login
        // screen.
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        IpBusy = true;
        try
        {
            var profile = await _apiClient.GetProfileAsync(_token);
            UpdateDnsConfig(profile.DnsServers);
            ApplyProfileValues(profile.User, profile.Subscription, profile.CurrentIp, profile.IsPublicIp, profile.IsCurrentIpRegistered);
        }
        catch (ApiErrorException ex) when (ex.StatusCode == 401)
        {
            // A 401 means the token is no longer accepted, so the session is dropped instead of
            // showing a toast.
            await HandleSessionExpiredAsync();
        }
        catch (Exception ex)
        {
            // Other failures keep the current values and only show a warning toast.
            ShowToast(ex.Message, "warning");
        }
        finally
        {
            IpBusy = false;
        }
    }

    /// <summary>
    /// autoTriggered changes the device label and hides both toasts, so background registration
    /// stays silent.
    /// </summary>
    public async Task RegisterIpAsync(bool autoTriggered)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        IpBusy = true;
        try
        {
            var profile = await _apiClient.RegisterIpAsync(_token!, deviceLabel: autoTriggered ? "PingRah Windows (Auto)" : "PingRah Windows");
            UpdateDnsConfig(profile.DnsServers);
            ApplyProfileValues(profile.User, profile.Subscription, profile.CurrentIp, profile.IsPublicIp, profile.IsCurrentIpRegistered);
            // Local time, shown as HH:mm:ss in the status text, for example 14:05:09.
            LastSyncedAt = DateTime.Now;
            IpStatusText = $"آی‌پی سیستم همگام شد ({LastSyncedAt:HH:mm:ss}) • بررسی ۳۰ ثانیه‌ای فعال است.";

            if (!autoTriggered)
            {
                ShowToast("آی‌پی فعلی سیستم با موفقیت در شبکه ثبت شد.", "success");
            }
        }
        catch (ApiErrorException ex) when (ex.StatusCode == 401)
        {
            await HandleSessionExpiredAsync();
        }
        catch (Exception ex)
        {
            // Automatic runs swallow errors without a toast, though a 401 still signs the user out
            // above.
            if (!autoTriggered)
            {
                ShowToast(ex.Message, "danger");
            }
        }
        finally
        {
            IpBusy = false;
        }
    }

    /// <summary>
    /// Fetches the profile and registers the current address only when it is public, not yet
    /// registered and the subscription is active; it skips entirely when another IP operation is
    /// already running.
    /// </summary>
    public async Task RunAutoIpCheckAsync()
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_token) || IpBusy)
        {
            return;
        }

        IpBusy = true;
        try
        {
            var profile = await _apiClient.GetProfileAsync(_token!);
            UpdateDnsConfig(profile.DnsServers);
            ApplyProfileValues(profile.User, profile.Subscription, profile.CurrentIp, profile.IsPublicIp, profile.IsCurrentIpRegistered);

            // IsSubscriptionActive was just set by ApplyProfileValues from this same profile, so
            // all three conditions come from one response.
            if (profile.IsPublicIp && !profile.IsCurrentIpRegistered && IsSubscriptionActive)
            {
                var updated = await _apiClient.RegisterIpAsync(_token!, deviceLabel: "PingRah Windows (Auto)");
                // The registration response updates the profile but not the DNS addresses; the
                // addresses from the profile call above stay in place.
                ApplyProfileValues(updated.User, updated.Subscription, updated.CurrentIp, updated.IsPublicIp, updated.IsCurrentIpRegistered);
                LastSyncedAt = DateTime.Now;
                IpStatusText = $"تغییر شبکه شناسایی و ثبت شد ({LastSyncedAt:HH:mm:ss}) • چک ۳۰ ثانیه‌ای فعال است.";
            }
        }
        catch (ApiErrorException ex) when (ex.StatusCode == 401)
        {
            await HandleSessionExpiredAsync();
        }
        catch
        {
            // Auto-check failures must not interrupt the current connection state.
        }
        finally
        {
            IpBusy = false;
        }
    }

    /// <summary>
    /// A single entry point: when connected it disconnects; otherwise it checks sign-in and
    /// subscription, registers the IP if needed, then applies DNS.
    /// </summary>
    public async Task ToggleConnectAsync()
    {
        if (ConnectionState == ConnectionState.Connecting)
        {
            return;
        }

        if (ConnectionState == ConnectionState.Connected)
        {
            // Enters Connecting while the restore runs, which disables the command so it cannot be
            // pressed again mid-restore.
            ConnectionState = ConnectionState.Connecting;
            var restore = await _dnsAdapter.RestoreDnsAsync();
            _connectedAtUtc = null;
            SessionDurationText = "00:00:00";
            ConnectionState = ConnectionState.Disconnected;
            // The restore result's own message is shown, as info on success and as a warning on
            // failure.
            ShowToast(restore.Message, restore.Success ? "info" : "warning");
            return;
        }

        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_token))
        {
            ShowToast("ابتدا وارد حساب کاربری خود شوید.", "warning");
            return;
        }

        if (!IsSubscriptionActive)
        {
            ShowToast("اشتراک فعال ندارید؛ برای تمدید روی «خرید / تمدید» کلیک کنید.", "warning");
            return;
        }

        ConnectionState = ConnectionState.Connecting;
        try
        {
            // Registers first so the address is allowed before DNS points at the service; the
            // response can also bring new DNS addresses, used by the apply below.
            if (IsPublicIp && !IsCurrentIpRegistered)
            {
                var ipSync = await _apiClient.RegisterIpAsync(_token!, deviceLabel: "PingRah Windows");
                UpdateDnsConfig(ipSync.DnsServers);
                ApplyProfileValues(ipSync.User, ipSync.Subscription, ipSync.CurrentIp, ipSync.IsPublicIp, ipSync.IsCurrentIpRegistered);
            }

            // Uses the addresses in _config at this moment, which the registration above may have
            // just replaced.
            var apply = await _dnsAdapter.ApplyDnsAsync(_config.PrimaryDns, _config.SecondaryDns);
            if (!apply.Success)
            {
                // A failed apply returns to Disconnected with _connectedAtUtc never set, so no
                // duration is counted.
                ConnectionState = ConnectionState.Disconnected;
                ShowToast(apply.Message, "danger");
                return;
            }

            // Starts the duration clock only after DNS is applied; TickSecond builds
            // SessionDurationText from this value.
            _connectedAtUtc = DateTime.UtcNow;
            SessionDurationText = "00:00:00";
            ConnectionState = ConnectionState.Connected;
            ShowToast("سپر هوشمند پینگ‌راه فعال شد!", "success");
            // Measures again after connecting, without awaiting.
            _ = RefreshPingAsync();
        }
        catch (ApiErrorException ex) when (ex.StatusCode == 401)
        {
            // Any failure during connect, including a rejected token, returns the state to
            // Disconnected before the error is handled.
            ConnectionState = ConnectionState.Disconnected;
            await HandleSessionExpiredAsync();
        }
        catch (Exception ex)
        {
            ConnectionState = ConnectionState.Disconnected;
            ShowToast(ex.Message, "danger");
        }
    }

    /// <summary>
    /// Emergency path: restores and marks the state Disconnected whatever the result, then reports
    /// success or failure by toast kind.
    /// </summary>
    public async Task RestoreDnsManualAsync()
    {
        var restore = await _dnsAdapter.RestoreDnsAsync();
        _connectedAtUtc = null;
        SessionDurationText = "00:00:00";
        ConnectionState = ConnectionState.Disconnected;
        ShowToast(restore.Message, restore.Success ? "success" : "danger");
    }

    /// <summary>
    /// A second call while one runs returns at once; exceptions from the ping service propagate
    /// after finally clears the busy flag.
    /// </summary>
    public async Task RefreshPingAsync()
    {
        if (PingBusy)
        {
            return;
        }

        PingBusy = true;
        try
        {
            // The service may return null, which shows as "-- ms" and a warn level.
            PingMs = await _pingService.MeasureLatencyMsAsync(_config.PrimaryDns);
        }
        finally
        {
            PingBusy = false;
        }
    }

    /// <summary>
    /// Opens the modal whether or not the user is signed in, and loads tickets only when a token
    /// exists.
    /// </summary>
    public async Task OpenSupportModalAsync()
    {
        TicketFeedback = null;
        IsSupportModalOpen = true;
        if (IsAuthenticated && !string.IsNullOrWhiteSpace(_token))
        {
            await LoadTicketsAsync();
        }
    }

    public async Task LoadTicketsAsync()
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_token)) return;
        TicketsBusy = true;
        try
        {
            var list = await _apiClient.GetTicketsAsync(_token!);
            // The list is cleared only after the fetch succeeded, so a failure keeps the earlier
            // tickets.
            Tickets.Clear();
            foreach (var item in list)
            {
                Tickets.Add(item);
            }
        }
        catch (ApiErrorException ex) when (ex.StatusCode == 404)
        {
            // A 404 is treated as the ticket service being unavailable, and a fixed message
            // pointing to other support is shown.
            TicketFeedback = "ارسال تیکت مستقیم با پنل جدید فعال می‌شود؛ هم‌اکنون می‌توانید از «بات تلگرام» به پشتیبانی پیام دهید.";
        }
        catch (Exception ex)
        {
            TicketFeedback = ex.Message;
        }
        finally
        {
            TicketsBusy = false;
        }
    }

    public async Task SubmitTicketAsync()
    {
        TicketFeedback = null;
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_token))
        {
            TicketFeedback = "برای ارسال تیکت ابتدا وارد حساب کاربری شوید.";
            return;
        }

        var subject = (TicketSubject ?? string.Empty).Trim();
        var message = (TicketMessage ?? string.Empty).Trim();
        // Trimmed lengths must reach 3 for the subject and 5 for the message; "Hi" as a subject is
        // rejected without a server call.
        if (subject.Length < 3 || message.Length < 5)
        {
            TicketFeedback = "لطفاً موضوع و متن پیام پشتیبانی را به صورت کامل بنویسید.";
            return;
        }

        TicketSubmitting = true;
        try
        {
            var created = await _apiClient.CreateTicketAsync(_token!, subject, TicketDepartment, message);
            // The new ticket goes to the top, so the list shows newest first without a reload.
            Tickets.Insert(0, created);
            TicketSubject = string.Empty;
            TicketMessage = string.Empty;
            TicketFeedback = "تیکت شما ثبت شد و به تیم پشتیبانی ارسال گردید.";
        }
        catch (ApiErrorException ex) when (ex.StatusCode == 404)
        {
            TicketFeedback = "ارسال تیکت مستقیم با پنل جدید فعال می‌شود؛ هم‌اکنون می‌توانید از «بات تلگرام» به پشتیبانی پیام دهید.";
        }
        catch (Exception ex)
        {
            TicketFeedback = ex.Message;
        }
        finally
        {
            TicketSubmitting = false;
        }
    }

    /// <summary>
    /// Each call lowers the OTP cooldown by one and, while connected, recomputes the session
    /// duration; it does not call the server.
    /// </summary>
    public void TickSecond()
    {
        if (OtpCooldownSeconds > 0)
        {
            OtpCooldownSeconds--;
        }

        if (ConnectionState == ConnectionState.Connected && _connectedAtUtc is not null)
        {
            var elapsed = DateTime.UtcNow - _connectedAtUtc.Value;
            // Clamps to zero when the system clock moves back past the connect moment, so the text
            // never shows a negative time.
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Uses TotalHours so durations past a day keep counting: 25 hours, 3 minutes and 7
            // seconds gives "25:03:07".
            SessionDurationText = $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }
    }

    public async Task ShutdownCleanupAsync()
    {
        // Same restore condition as logout, but the duration text is left as it was, since the
        // window is closing.
        if (ConnectionState == ConnectionState.Connected || _dnsAdapter.HasPendingBackup())
        {
            await _dnsAdapter.RestoreDnsAsync();
            _connectedAtUtc = null;
            ConnectionState = ConnectionState.Disconnected;
        }
    }

    /// <summary>
    /// Sets the kind before the message, so a listener that reacts to HasToast sees the matching
    /// kind.
    /// </summary>
    public void ShowToast(string message, string kind = "info")
    {
        ToastKind = kind;
        ToastMessage = message;
    }

    /// <summary>
    /// Restores DNS if it is applied, clears the local session and then sets the error, so the
    /// login screen shows why the user was signed out.
    /// </summary>
    private async Task HandleSessionExpiredAsync()
    {
        if (ConnectionState == ConnectionState.Connected || _dnsAdapter.HasPendingBackup())
        {
            await _dnsAdapter.RestoreDnsAsync();
            _connectedAtUtc = null;
            SessionDurationText = "00:00:00";
            ConnectionState = ConnectionState.Disconnected;
        }

        ClearLocalSession();
        AuthError = "نشست شما منقضی شده است؛ لطفاً دوباره وارد شوید.";
    }

    /// <summary>
    /// Drops token, stored session, OTP state, IP status, subscription flag and tickets;
    /// DisplayName, plan badges and PhoneInput keep their old values.
    /// </summary>
    private void ClearLocalSession()
    {
        _token = null;
        _sessionStore.Clear();
        IsAuthenticated = false;
        IsOtpStep = false;
        OtpCodeInput = string.Empty;
        OtpHint = null;
        CurrentIp = "—";
        IsCurrentIpRegistered = false;
        IsSubscriptionActive = false;
        Tickets.Clear();
    }

    /// <summary>
    /// Each address is checked by itself: an invalid or missing primary keeps the old primary while
    /// a valid secondary is still taken; a null object changes nothing.
    /// </summary>
    private void UpdateDnsConfig(DnsEndpointsDto? endpoints)
    {
        if (endpoints is null)
        {
            return;
        }

        if (WindowsDnsAdapterService.IsValidIpv4(endpoints.PrimaryIpv4))
        {
            _config.PrimaryDns = endpoints.PrimaryIpv4!.Trim();
        }

        if (WindowsDnsAdapterService.IsValidIpv4(endpoints.SecondaryIpv4))
        {
            _config.SecondaryDns = endpoints.SecondaryIpv4!.Trim();
        }

        // Raised even when the values did not change, since the properties read _config directly
        // and have no field to compare.
        OnPropertyChanged(nameof(ActiveDnsSummary));
        OnPropertyChanged(nameof(PrimaryDns));
        OnPropertyChanged(nameof(SecondaryDns));
    }

    /// <summary>
    /// Builds every profile-dependent property from one server response; login, refresh,
    /// registration, connect and the automatic check all call it.
    /// </summary>
    private void ApplyProfileValues(UserDto? user, SubscriptionDto? sub, string? currentIp, bool isPublicIp, bool isCurrentIpRegistered)
    {
        if (user is not null)
        {
            DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Phone : user.DisplayName;
        }

        // A blank address from the server keeps the last known one instead of resetting it.
        if (!string.IsNullOrWhiteSpace(currentIp))
        {
            CurrentIp = currentIp!;
        }

        IsPublicIp = isPublicIp;
        IsCurrentIpRegistered = isCurrentIpRegistered;

        // Any status other than active, in any letter case, counts as expired, and so does a
        // missing subscription.
        if (sub is null || !string.Equals(sub.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            IsSubscriptionActive = false;
            PlanBadgeText = "EXPIRED";
            PlanBadgeKind = "danger";
            RemainingText = "اشتراک منقضی شده";
            return;
        }

        IsSubscriptionActive = true;
        // The trial plan id shows hours; Math.Max makes a remaining value of 0 read as 1 hour.
        if (string.Equals(sub.PlanId, "trial-24h", StringComparison.OrdinalIgnoreCase))
        {
            PlanBadgeText = "TRIAL";
            PlanBadgeKind = "violet";
            RemainingText = $"{Math.Max(1, sub.RemainingHours)} ساعت باقیمانده";
            return;
        }

        PlanBadgeText = "PRO";
        PlanBadgeKind = "emerald";
        // Days are shown when at least one remains, otherwise hours with a floor of 1: 3 days
        // reads as 3 days, and 0 days with 5 hours reads as 5 hours.
        RemainingText = sub.RemainingDays >= 1 ? $"{sub.RemainingDays} روز باقیمانده" : $"{Math.Max(1, sub.RemainingHours)} ساعت باقیمانده";
    }

    /// <summary>
    /// Unlike the ticket methods it has no sign-in check and passes _token as it is to the API
    /// client.
    /// </summary>
    public async Task SubmitDomainRequestAsync()
    {
        DomainRequestFeedback = null;
        var domain = (DomainRequestInput ?? string.Empty).Trim();
        // Only a length check is made: any three or more characters after trimming are sent.
        if (domain.Length < 3)
        {
            DomainRequestFeedback = "آدرس دامنه را به صورت معتبر وارد کنید (مثال: api.openai.com).";
            return;
        }
        DomainRequestSubmitting = true;
        try
        {
            var result = await _apiClient.SubmitDomainRequestAsync(_token, domain);
            DomainRequestInput = string.Empty;
            // Prefers the localized server message, then the plain message, then a fixed fallback
            // text.
            DomainRequestFeedback = result.MessageFa ?? result.Message ?? "درخواست دامنه ثبت شد و در پنل فنی بررسی می‌شود.";
        }
        catch (Exception ex)
        {
            DomainRequestFeedback = ex.Message;
        }
        finally
        {
            DomainRequestSubmitting = false;
        }
    }

    /// <summary>
    /// A missing or disabled block hides the banner and leaves the earlier title, message and ETA
    /// untouched.
    /// </summary>
    private void ApplyMaintenanceConfig(MaintenanceDto? m)
    {
        if (m is null || !m.Enabled)
        {
            IsMaintenanceActive = false;
            return;
        }
        // A blank title is replaced by a fixed heading, while message and ETA become empty strings
        // when absent.
        MaintenanceTitle = string.IsNullOrWhiteSpace(m.Title) ? "سرویس در حال بروزرسانی است" : m.Title!.Trim();
        MaintenanceMessage = m.Message?.Trim() ?? string.Empty;
        MaintenanceEta = m.Eta?.Trim() ?? string.Empty;
        IsMaintenanceActive = true;
    }

    /// <summary>
    /// An announcement is shown only when it is enabled, aimed at all or apps, has a title or body,
    /// and was not already dismissed.
    /// </summary>
    private void ApplyAnnouncementConfig(AnnouncementDto? ann)
    {
        if (ann is null || !ann.Enabled)
        {
            IsAnnouncementVisible = false;
            return;
        }

        // A missing target counts as all; any other target, such as "web", hides it.
        var target = (ann.Target ?? "all").ToLowerInvariant();
        if (target != "all" && target != "apps")
        {
            IsAnnouncementVisible = false;
            return;
        }

        var title = ann.Title?.Trim() ?? string.Empty;
        var body = ann.Body?.Trim() ?? string.Empty;
        if (title.Length == 0 && body.Length == 0)
        {
            IsAnnouncementVisible = false;
            return;
        }

        // Re-key on the backend's version counter: editing the announcement bumps
        // the version and everyone who dismissed the old one will see the new one.
        _currentAnnouncementVersion = Math.Max(1, ann.Version);
        // Only dismissible announcements consult the stored version, so a non-dismissible one
        // shows every time; a version of 0 or below has already been raised to 1.
        if (ann.Dismissible && IsAnnouncementVersionDismissed(_currentAnnouncementVersion))
        {
            IsAnnouncementVisible = false;
            return;
        }

        AnnouncementTitle = title;
        AnnouncementBody = body;
        // Unknown or missing types fall back to info.
        AnnouncementType = (ann.Type ?? "info").ToLowerInvariant() switch
        {
            "warning" => "warning",
            "promo" => "violet",
            "urgent" => "danger",
            _ => "info"
        };
        // Set before the CTA text so that the HasAnnouncementCta notification fired by the text
        // setter uses this URL.
        _announcementCtaUrl = ann.CtaUrl?.Trim() ?? string.Empty;
        AnnouncementCtaText = ann.CtaText?.Trim() ?? string.Empty;
        AnnouncementDismissible = ann.Dismissible;
        IsAnnouncementVisible = true;
    }

    /// <summary>
    /// True when the stored number is at least the given version: a stored 3 hides versions 1 to 3
    /// and shows version 4; a missing, unreadable or non-numeric file counts as not dismissed.
    /// </summary>
    private bool IsAnnouncementVersionDismissed(int version)
    {
        try
        {
            if (!File.Exists(_dismissedAnnouncementFile))
            {
                return false;
            }

            var raw = File.ReadAllText(_dismissedAnnouncementFile).Trim();
            return int.TryParse(raw, out var dismissedVersion) && dismissedVersion >= version;
        }
        catch
        {
            return false;
        }
    }

    private void DismissAnnouncement()
    {
        IsAnnouncementVisible = false;
        // Hides the banner in any case, but stores nothing when no announcement version has been
        // recorded.
        if (_currentAnnouncementVersion <= 0)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_dismissedAnnouncementFile);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites the file with the current version, which also covers every older one
            // through the at-least test in IsAnnouncementVersionDismissed.
            File.WriteAllText(_dismissedAnnouncementFile, _currentAnnouncementVersion.ToString());
        }
        catch
        {
            // Best effort persistence: the announcement simply reappears on next launch.
        }
    }

    /// <summary>
    /// Compares with the type's default equality, and only on a change stores the value, raises
    /// PropertyChanged under the calling property's name and returns true, so setters can chain
    /// dependent notifications.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// With no argument it uses the caller's member name; computed properties are raised by passing
    /// nameof explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
