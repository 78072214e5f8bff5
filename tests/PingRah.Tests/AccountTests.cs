/*
 * Drives MainViewModel end to end against the test server that Harness starts. It covers startup
 * settings, announcements, sign-in by phone with a one-time code, session persistence, plan
 * badges, IP registration, logout, support tickets and domain requests. Each test starts its own
 * harness, so its state sits in a fresh temporary folder and a fresh server store. A second view
 * model built from the same harness acts as an app restart because it shares the session store and
 * the state folder. Some tests change the server's store or configuration partway through and then
 * refresh, so the view model has to follow the server.
 */
using AlbeZo.Windows.Services;
using Xunit;

namespace PingRah.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task StartupAppliesTheServersDnsPairLinksMaintenanceAndAnnouncement()
    {
        await using var h = await Harness.StartAsync();
        var vm = h.NewViewModel();

        await vm.InitializeAsync();

        Assert.Equal("127.0.0.1  •  127.0.0.2", vm.ActiveDnsSummary);
        Assert.Equal("203.0.113.10", vm.CurrentIp);
        Assert.False(vm.IsAuthenticated);
        Assert.True(vm.IsMaintenanceActive);
        Assert.Equal("سرور جایگزین", vm.MaintenanceTitle);
        Assert.False(vm.HasMaintenanceEta);
        Assert.True(vm.IsAnnouncementVisible);
        Assert.Equal("violet", vm.AnnouncementType);
        // Each open command hands its address to the harness's opener, which appends it to Opened
        // in call order, so the assertion below checks both the addresses and their order.
        vm.OpenWebsiteCommand.Execute(null);
        vm.OpenPlansCommand.Execute(null);
        vm.OpenTelegramCommand.Execute(null);
        vm.OpenTelegramChannelCommand.Execute(null);
        Assert.Equal(
            ["https://localhost/pingrah", "https://localhost/pingrah/plans", "https://t.me/pingrah_standin_bot", "https://localhost/pingrah/channel"],
            h.Opened);
    }

    [Fact]
    public async Task AnnouncementCallToActionOpensItsAddressAndADismissalOutlivesARestart()
    {
        await using var h = await Harness.StartAsync();
        var vm = h.NewViewModel();
        await vm.InitializeAsync();

        Assert.True(vm.HasAnnouncementCta);
        // Opening the call-to-action records one address, and the dismissal that follows must not
        // add another.
        vm.OpenAnnouncementCtaCommand.Execute(null);
        vm.DismissAnnouncementCommand.Execute(null);
        // The restarted view model shares the state folder, so the dismissal saved by the first
        // one is expected to keep the announcement hidden after initialization.
        var restarted = h.NewViewModel();
        await restarted.InitializeAsync();

        Assert.Equal(["https://localhost/pingrah/plans"], h.Opened);
        Assert.False(vm.IsAnnouncementVisible);
        Assert.False(restarted.IsAnnouncementVisible);
    }

    [Fact]
    public async Task SignInRequestsAndVerifiesTheCodeAndSavesTheSession()
    {
        await using var h = await Harness.StartAsync();
        var vm = h.NewViewModel();

        await vm.RequestOtpAsync();
        Assert.Equal("لطفاً شماره موبایل خود را وارد کنید.", vm.AuthError);

        // A +98 prefix with Persian digits is expected to be normalized to the 0-prefixed ASCII
        // form in Harness.Phone and written back into PhoneInput.
        vm.PhoneInput = "+98۹۱۲۱۲۳۴۵۶۷";
        await vm.RequestOtpAsync();
        Assert.True(vm.IsOtpStep);
        Assert.Equal(Harness.Phone, vm.PhoneInput);
        // Once the code step is reached, requesting another code is disabled.
        Assert.False(vm.RequestOtpCommand.CanExecute(null));

        // Adds one modulo 1,000,000 and pads the result to six digits, so the code always differs
        // from the hint and keeps six digits: a hint of 999999 becomes 000000, and 000123 becomes
        // 000124.
        vm.OtpCodeInput = ((int.Parse(vm.OtpHint!) + 1) % 1_000_000).ToString("D6");
        await vm.VerifyOtpAsync();
        Assert.Equal("کد تایید نادرست یا منقضی شده است.", vm.AuthError);
        Assert.False(vm.IsAuthenticated);

        // The hint holds the code the server accepts, so submitting it completes sign-in.
        vm.OtpCodeInput = vm.OtpHint!;
        await vm.VerifyOtpAsync();
        Assert.True(vm.IsAuthenticated);
        Assert.False(vm.HasAuthError);
        Assert.Equal(Harness.Phone, vm.DisplayName);
        // A fresh SessionStore over the same folder reads back what sign-in saved, which shows the
        // session reached disk.
        Assert.Equal(Harness.Phone, new SessionStore(h.StateDir).Load().Phone);
        Assert.Equal("success", vm.ToastKind);

        vm.DismissToastCommand.Execute(null);
        Assert.False(vm.HasToast);
    }

    [Fact]
    public async Task ARestartStaysSignedInUntilTheServerForgetsTheToken()
    {
        await using var h = await Harness.StartAsync();
        // Signs in without setting a plan, so the saved session belongs to a user whose badge
        // reads EXPIRED.
        await h.SignedInAsync();

        var restarted = h.NewViewModel();
        await restarted.InitializeAsync();
        Assert.True(restarted.IsAuthenticated);
        Assert.Equal("EXPIRED", restarted.PlanBadgeText);

        // Logging out through the API directly leaves the local session file untouched, so the
        // next start finds a token the server no longer accepts.
        await h.Api.LogoutAsync(h.Sessions.Load().Token);
        var expired = h.NewViewModel();
        await expired.InitializeAsync();

        Assert.False(expired.IsAuthenticated);
        Assert.Equal("نشست شما منقضی شده است؛ لطفاً دوباره وارد شوید.", expired.AuthError);
        // The rejected token is expected to be cleared from the local store as well.
        Assert.Equal(string.Empty, h.Sessions.Load().Token);
    }

    [Fact]
    public async Task TheBadgeShowsProTrialAndExpiredFromTheSubscription()
    {
        await using var h = await Harness.StartAsync();
        // A plan with 10.5 days left shows 10 days, so partial days are dropped; the 5.5 hours
        // below likewise show as 5.
        var vm = await h.SignedInAsync("pro-30d", 10.5);
        Assert.Equal(("PRO", "10 روز باقیمانده"), (vm.PlanBadgeText, vm.RemainingText));

        h.Store.SetPlan(Harness.Phone, "pro-30d", DateTime.UtcNow.AddHours(5.5));
        await vm.RefreshProfileAsync();
        Assert.Equal(("PRO", "5 ساعت باقیمانده"), (vm.PlanBadgeText, vm.RemainingText));

        // Twenty minutes left is expected to show as 1 hour rather than 0, and a trial plan gets
        // its own badge while still counting as active.
        h.Store.SetPlan(Harness.Phone, "trial-24h", DateTime.UtcNow.AddMinutes(20));
        await vm.RefreshProfileAsync();
        Assert.Equal(("TRIAL", "1 ساعت باقیمانده"), (vm.PlanBadgeText, vm.RemainingText));
        Assert.True(vm.IsSubscriptionActive);

        h.Store.SetPlan(Harness.Phone, "pro-30d", DateTime.UtcNow.AddDays(-1));
        await vm.RefreshProfileAsync();
        Assert.Equal(("EXPIRED", "اشتراک منقضی شده"), (vm.PlanBadgeText, vm.RemainingText));
        Assert.False(vm.IsSubscriptionActive);
    }

    [Fact]
    public async Task RegisteringTheIpByHandNeedsAnActivePlan()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync();

        // With no plan, a manual registration shows a danger toast and the IP stays unregistered.
        await vm.RegisterIpAsync(autoTriggered: false);
        Assert.Equal(("danger", "اشتراک فعالی ندارید؛ برای ثبت آی‌پی ابتدا اشتراک تهیه کنید."), (vm.ToastKind, vm.ToastMessage));
        Assert.Equal("نیازمند ثبت", vm.IpBadgeText);

        // The plan changes only in the server's store, and no RefreshProfileAsync runs before the
        // second attempt, yet that attempt is expected to succeed.
        h.Store.SetPlan(Harness.Phone, "pro-30d", DateTime.UtcNow.AddDays(3));
        await vm.RegisterIpAsync(autoTriggered: false);
        Assert.Equal("success", vm.ToastKind);
        Assert.Equal("همگام و مجاز", vm.IpBadgeText);
        Assert.NotNull(vm.LastSyncedAt);
    }

    [Fact]
    public async Task TheAutoCheckRegistersAChangedAddress()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync("pro-30d");
        // Registers the first address by hand so the automatic check starts from a registered
        // state.
        await vm.RegisterIpAsync(autoTriggered: false);

        // The test relies on the server reading its reported client address from configuration on
        // each request, so changing it here acts as a network change.
        h.Server.Configuration["ClientIp"] = "203.0.113.20";
        await vm.RunAutoIpCheckAsync();

        Assert.Equal("203.0.113.20", vm.CurrentIp);
        Assert.True(vm.IsCurrentIpRegistered);
        Assert.StartsWith("تغییر شبکه شناسایی و ثبت شد", vm.IpStatusText);
    }

    [Fact]
    public async Task LogoutClearsTheSessionHereAndOnTheServer()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync();
        // Keeps the token before logout clears it locally, so the test can show that the server
        // now refuses it too.
        var token = h.Sessions.Load().Token;

        await vm.LogoutAsync();

        Assert.False(vm.IsAuthenticated);
        Assert.Equal(string.Empty, h.Sessions.Load().Token);
        var rejected = await Assert.ThrowsAsync<ApiErrorException>(() => h.Api.GetProfileAsync(token));
        Assert.Equal(401, rejected.StatusCode);
    }

    [Fact]
    public async Task SupportTicketsLoadAndSubmitWithTheirChecks()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync();
        var token = h.Sessions.Load().Token;
        // A ticket created through the API before the modal opens checks that opening the modal
        // loads existing tickets from the server.
        await h.Api.CreateTicketAsync(token, "قطعی اتصال", "technical", "اتصال برقرار نمی‌شود.");

        await vm.OpenSupportModalAsync();
        Assert.True(vm.IsSupportModalOpen);
        Assert.Equal("قطعی اتصال", Assert.Single(vm.Tickets).Subject);

        // A two-letter subject padded with spaces is expected to fail the completeness check even
        // though the message is valid.
        vm.TicketSubject = " ab ";
        vm.TicketMessage = "پیام کامل برای پشتیبانی";
        await vm.SubmitTicketAsync();
        Assert.Equal("لطفاً موضوع و متن پیام پشتیبانی را به صورت کامل بنویسید.", vm.TicketFeedback);

        vm.TicketSubject = "تمدید اشتراک";
        vm.TicketDepartment = "billing";
        // After success, the new ticket is expected first in Tickets and the subject box is
        // expected to be cleared.
        await vm.SubmitTicketAsync();
        Assert.Equal("تیکت شما ثبت شد و به تیم پشتیبانی ارسال گردید.", vm.TicketFeedback);
        Assert.Equal(("تمدید اشتراک", "billing"), (vm.Tickets[0].Subject, vm.Tickets[0].Department));
        Assert.Equal(string.Empty, vm.TicketSubject);

        // Replying to an id that was never created yields a 404 with the server's message, raised
        // as ApiErrorException.
        var missing = await Assert.ThrowsAsync<ApiErrorException>(() => h.Api.ReplyTicketAsync(token, 999, "سلام"));
        Assert.Equal((404, "تیکت پیدا نشد."), (missing.StatusCode, missing.Message));
    }

    [Fact]
    public async Task DomainRequestsAreCheckedHereAndOnTheServer()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync();

        // Input that is too short and input that is not a domain name are rejected with different
        // messages; a valid name is accepted and the input is then cleared.
        vm.DomainRequestInput = "ab";
        await vm.SubmitDomainRequestAsync();
        Assert.Equal("آدرس دامنه را به صورت معتبر وارد کنید (مثال: api.openai.com).", vm.DomainRequestFeedback);

        vm.DomainRequestInput = "not a domain";
        await vm.SubmitDomainRequestAsync();
        Assert.Equal("نام دامنه معتبر نیست؛ مثال: api.openai.com", vm.DomainRequestFeedback);

        vm.DomainRequestInput = "api.openai.com";
        await vm.SubmitDomainRequestAsync();
        Assert.Equal("درخواست دامنه api.openai.com ثبت شد و در پنل فنی بررسی می‌شود.", vm.DomainRequestFeedback);
        Assert.Equal(string.Empty, vm.DomainRequestInput);
    }
}
