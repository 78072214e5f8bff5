/*
 * Checks how MainViewModel connects and disconnects. Connecting registers the IP and points the
 * adapters at the server's DNS pair through netsh. Disconnecting, exiting, starting up after a
 * crash or running the emergency command puts DNS settings back. Netsh calls are observed through
 * the log file that Harness names in NETSH_LOG, and failures are forced with NETSH_FAIL. The file
 * also checks the IPv4 validator and how the latency text falls back when pings fail.
 */
using AlbeZo.Windows.Services;
using AlbeZo.Windows.ViewModels;
using Xunit;

namespace PingRah.Tests;

public sealed class ConnectionTests
{
    [Fact]
    public async Task ConnectRegistersTheIpAndSetsTheServersDnsThenDisconnectRestores()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync("pro-30d");
        Assert.False(vm.IsCurrentIpRegistered);

        await vm.ToggleConnectAsync();
        Assert.Equal(ConnectionState.Connected, vm.ConnectionState);
        Assert.True(vm.IsCurrentIpRegistered);
        Assert.True(h.Dns.HasPendingBackup());
        // Takes a snapshot of the log after connecting; the disconnect checks skip this many lines
        // so they only see what restoring wrote.
        var applied = h.NetshLines;
        // The first server replaces the adapter's list as primary, and the second is added at
        // index 2.
        Assert.Contains(applied, l => l.StartsWith("interface ipv4 set dnsservers name=") && l.EndsWith("source=static address=127.0.0.1 register=primary validate=no"));
        Assert.Contains(applied, l => l.StartsWith("interface ipv4 add dnsservers name=") && l.EndsWith("address=127.0.0.2 index=2 validate=no"));
        // Waits a little over one second so the next tick shows a nonzero session duration.
        await Task.Delay(1100);
        vm.TickSecond();
        Assert.NotEqual("00:00:00", vm.SessionDurationText);

        await vm.ToggleConnectAsync();
        Assert.Equal(ConnectionState.Disconnected, vm.ConnectionState);
        Assert.False(h.Dns.HasPendingBackup());
        Assert.All(h.NetshLines.Skip(applied.Length), l => Assert.StartsWith("interface ipv4 ", l));
        Assert.NotEmpty(h.NetshLines.Skip(applied.Length));
    }

    [Fact]
    public async Task ConnectIsRefusedSignedOutAndWithoutAnActivePlan()
    {
        await using var h = await Harness.StartAsync();
        var signedOut = h.NewViewModel();
        await signedOut.ToggleConnectAsync();
        Assert.Equal("ابتدا وارد حساب کاربری خود شوید.", signedOut.ToastMessage);

        var vm = await h.SignedInAsync();
        await vm.ToggleConnectAsync();

        Assert.Equal(("warning", "اشتراک فعال ندارید؛ برای تمدید روی «خرید / تمدید» کلیک کنید."), (vm.ToastKind, vm.ToastMessage));
        Assert.Equal(ConnectionState.Disconnected, vm.ConnectionState);
        // A refused connect must not run netsh at all, so the log stays empty.
        Assert.Empty(h.NetshLines);
    }

    [Fact]
    public async Task AFailingNetshLeavesDisconnectedWithADangerToast()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync("pro-30d");
        // Set only after sign-in. Harness clears this variable when it is built and when it is
        // disposed, and tests in the assembly run one at a time, so the setting does not reach
        // other tests.
        Environment.SetEnvironmentVariable("NETSH_FAIL", "1");

        await vm.ToggleConnectAsync();

        Assert.Equal(ConnectionState.Disconnected, vm.ConnectionState);
        Assert.Equal("danger", vm.ToastKind);
        // The failure text from netsh is carried into the toast.
        Assert.Contains("netsh stand-in: the requested operation failed.", vm.ToastMessage);
    }

    [Fact]
    public async Task ABackupLeftByACrashIsRestoredAtStartup()
    {
        await using var h = await Harness.StartAsync();
        // Connects and never disconnects, so the DNS backup stays in the shared state folder, as
        // it would after a crash.
        await (await h.SignedInAsync("pro-30d")).ToggleConnectAsync();
        var applied = h.NetshLines.Length;

        var next = h.NewViewModel();
        // Initializing a new view model is expected to find that backup, restore it through netsh
        // and remove it.
        await next.InitializeAsync();

        Assert.Equal("تنظیمات DNS از نشست قبلی به صورت ایمن بازگردانی شد.", next.ToastMessage);
        Assert.False(h.Dns.HasPendingBackup());
        Assert.True(h.NetshLines.Length > applied);
    }

    [Fact]
    public async Task ExitRestoresTheDnsOfAConnection()
    {
        await using var h = await Harness.StartAsync();
        var vm = await h.SignedInAsync("pro-30d");
        await vm.ToggleConnectAsync();

        await vm.ShutdownCleanupAsync();

        Assert.Equal(ConnectionState.Disconnected, vm.ConnectionState);
        Assert.False(h.Dns.HasPendingBackup());
    }

    [Fact]
    public async Task TheEmergencyRestoreWithNoBackupSetsEveryActiveAdapterToDhcp()
    {
        await using var h = await Harness.StartAsync();
        var vm = h.NewViewModel();

        // With nothing backed up, the emergency restore is expected to set every adapter it
        // touches to DHCP, writing one netsh line per adapter.
        await vm.RestoreDnsManualAsync();

        Assert.Equal("success", vm.ToastKind);
        Assert.NotEmpty(h.NetshLines);
        Assert.All(h.NetshLines, l => Assert.Matches("^interface ipv4 set dnsservers name=.+ source=dhcp$", l));
    }

    [Fact]
    public void IsValidIpv4TakesOnlyFourDecimalPartsUpTo255()
    {
        Assert.True(WindowsDnsAdapterService.IsValidIpv4("10.0.0.1"));
        // Surrounding spaces are accepted; empty parts, signs, values over 255, fewer than four
        // parts and null are rejected.
        Assert.True(WindowsDnsAdapterService.IsValidIpv4(" 255.255.255.0 "));
        Assert.False(WindowsDnsAdapterService.IsValidIpv4("1"));
        Assert.False(WindowsDnsAdapterService.IsValidIpv4("1.2.3"));
        Assert.False(WindowsDnsAdapterService.IsValidIpv4("1.2.3.256"));
        Assert.False(WindowsDnsAdapterService.IsValidIpv4("1.2..4"));
        Assert.False(WindowsDnsAdapterService.IsValidIpv4("1.2.3.-4"));
        Assert.False(WindowsDnsAdapterService.IsValidIpv4(null));
    }

    [Fact]
    public async Task LatencyComesFromThePingThenThePublicPingElseNone()
    {
        await using var h = await Harness.StartAsync();
        var vm = h.NewViewModel();
        await vm.InitializeAsync();
        // Polls every 20 ms until any ping begun during initialization finishes, so the refreshes
        // below do not overlap it.
        while (vm.PingBusy)
        {
            await Task.Delay(20);
        }

        await vm.RefreshPingAsync();
        Assert.Matches(@"^\d+ ms$", vm.PingDisplayText);

        // With the primary DNS blank, a latency value is still expected.
        h.Config.PrimaryDns = string.Empty;
        await vm.RefreshPingAsync();
        Assert.Matches(@"^\d+ ms$", vm.PingDisplayText);

        // With the server stopped no ping succeeds, so the text falls back to "-- ms" at warn
        // level.
        await h.Server.StopAsync();
        await vm.RefreshPingAsync();
        Assert.Equal("-- ms", vm.PingDisplayText);
        Assert.Equal("warn", vm.PingLevel);
    }
}
