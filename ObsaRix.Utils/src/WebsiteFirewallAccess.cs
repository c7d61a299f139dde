/*
 * Decides whether a local website port is reachable through Windows Firewall, and adds an inbound
 * rule when it is not, by generating PowerShell scripts and turning their exit codes into state
 * enums. On the IPv4/LAN side, CheckAsync runs a read-only script against the firewall COM policy.
 * EnsureAsync runs that check, runs an elevated apply script only when the rule is reported
 * missing, and then checks again. The IPv6 side follows the same order with a single script built
 * in check or apply mode, logs every exit code and honours cancellation. All scripts go through
 * RunPowerShellAsync, and the internal overloads accept a substitute executor in its place.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using CalteTra.Utils;

namespace ObsaRix.Utils;

public static class WebsiteFirewallAccess
{
    /// <summary>防火墙规则固定名称：首次创建后作为稳定标识复用，避免多个重复规则并存。</summary>
    private const string FirewallRuleName = "CalteTra";
    /// <summary>Domain(1)+Private(2)+Public(4)。</summary>
    private const int WindowsFirewallProfileMask = 0b0000_0111;
    /// <summary>
    /// Private(2)+Public(4): the apply script's read-back must produce exactly this value, so a
    /// rule that also covers Domain (value 7) fails verification with exit 4.
    /// </summary>
    private const int RequiredFirewallProfileMask = 0b0000_0110;
    /// <summary>
    /// Interpolated into the IPv4 check script as its final exit, and matched by both check
    /// mappings as "no qualifying allow rule".
    /// </summary>
    private const int FirewallRuleMissingExitCode = 3;
    /// <summary>
    /// Only the IPv6 script exits with this code, when an active profile has its firewall switched
    /// off.
    /// </summary>
    private const int Ipv6FirewallDisabledExitCode = 7;
    public static Task<WebsiteFirewallRuleState> CheckAsync(
        int port,
        string? applicationPath = null)
        => CheckAsync(port, applicationPath, RunPowerShellAsync);
    /// <summary>测试只替换PowerShell执行器，生产代码仍只调用公开API。</summary>
    internal static async Task<WebsiteFirewallRuleState> CheckAsync(
        int port,
        string? applicationPath,
        Func<string, bool, CancellationToken, Task<(int ExitCode, bool PermissionDenied)>> execute)
    {
        // Runs before the script is built, so an out-of-range port throws here instead of being
        // written into PowerShell text.
        ValidatePort(port);
        // The check never elevates and cannot be cancelled, and its PermissionDenied flag is
        // ignored. A runner failure or timeout returns -1, which falls to CheckFailed.
        int exitCode = (await execute(
            BuildCheckScript(port, applicationPath), false, CancellationToken.None)).ExitCode;
        // Script exit 2 (exception or no active profile) and -1 both land in the default arm. The
        // IPv4 script never exits 7, so FirewallDisabled cannot come from here.
        return exitCode switch
        {
            0 => WebsiteFirewallRuleState.Ready,
            FirewallRuleMissingExitCode => WebsiteFirewallRuleState.Missing,
            6 => WebsiteFirewallRuleState.Blocked,
            _ => WebsiteFirewallRuleState.CheckFailed
        };
    }

    public static Task<WebsiteFirewallApplyState> EnsureAsync(
        int port,
        string? applicationPath = null)
        => EnsureAsync(port, applicationPath, RunPowerShellAsync);
    /// <summary>先复查再提权添加，已有可访问规则时不重复弹出Windows授权窗口。</summary>
    internal static async Task<WebsiteFirewallApplyState> EnsureAsync(
        int port,
        string? applicationPath,
        Func<string, bool, CancellationToken, Task<(int ExitCode, bool PermissionDenied)>> execute)
    {
        // Checking first means the elevated apply, and its Windows prompt, is skipped whenever an
        // accessible rule already exists.
        WebsiteFirewallRuleState state = await CheckAsync(
            port, applicationPath, execute);
        if (state == WebsiteFirewallRuleState.Ready)
            return WebsiteFirewallApplyState.Success;
        if (state == WebsiteFirewallRuleState.Blocked)
            return WebsiteFirewallApplyState.PolicyBlocked;
        // Only Missing continues to the apply step; CheckFailed stops here without touching the
        // firewall.
        if (state != WebsiteFirewallRuleState.Missing)
            return WebsiteFirewallApplyState.CheckFailed;

        // The apply script is built from the port alone, so the rule it creates has no program
        // restriction. The check accepts that, because program-less rules match any
        // applicationPath.
        var (applyExitCode, permissionDenied) = await execute(
            BuildApplyScript(port), true, CancellationToken.None);
        // Tested before the exit code, since a refused elevation also returns -1, which would
        // otherwise read as Failed.
        if (permissionDenied) return WebsiteFirewallApplyState.PermissionDenied;
        // This includes apply exit 4 (the rule was created but its read-back did not match) and
        // exit 2 (script exception).
        if (applyExitCode != 0) return WebsiteFirewallApplyState.Failed;
        // The second check uses the same applicationPath, so success means the new rule is seen
        // from the website's point of view.
        WebsiteFirewallRuleState verifyState = await CheckAsync(
            port, applicationPath, execute);
        // A block rule or block-all setting found after a successful apply still wins, even though
        // the allow rule now exists.
        if (verifyState == WebsiteFirewallRuleState.Blocked)
            return WebsiteFirewallApplyState.PolicyBlocked;
        // Missing or CheckFailed after an apply that exited 0 is reported as Failed.
        return verifyState == WebsiteFirewallRuleState.Ready
            ? WebsiteFirewallApplyState.Success
            : WebsiteFirewallApplyState.Failed;
    }

    private static void ValidatePort(int port)
    {
        // Example: 0 and 65536 throw, while 80 and 65535 pass.
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), port, "网站端口必须位于1至65535之间。");
    }

    /// <summary>按规则实际匹配的程序、端口和LocalSubnet范围检查。Any协议才代表所有端口；
    /// 返回0=可访问，3=缺少规则，6=被阻止，PowerShell异常返回2。</summary>
    private static string BuildCheckScript(int port, string? applicationPath)
    {
        // The full path is sent as base64 of UTF-16 text, so only base64 characters appear inside
        // the single-quoted PowerShell literal whatever the path holds. A null or blank path
        // decodes to an empty $websitePath, and then only rules with no program or '*' match.
        string programArgument = Convert.ToBase64String(
            Encoding.Unicode.GetBytes(string.IsNullOrWhiteSpace(applicationPath)
                ? "" : Path.GetFullPath(applicationPath)));
        // In $$ raw strings, {{...}} are interpolated. Profiles with the firewall off are skipped,
        // and BlockAllInboundTraffic or any matching enabled inbound TCP/any block rule exits 6.
        // Otherwise each required profile must be covered by a default-allow inbound action or an
        // unrestricted allow rule. Example: port 8080 and active Private only (mask 2), with an
        // allow rule on Profiles 6, LocalPorts "8000-8100" and RemoteAddresses "LocalSubnet". Then
        // allowedProfiles gets 6 AND 2 = 2, which equals requiredProfiles, so the script exits 0.
        // Missing coverage exits 3.
        return $$"""
$ErrorActionPreference = 'Stop'
try {
    $policy = New-Object -ComObject HNetCfg.FwPolicy2
    $websitePath = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{{programArgument}}'))
    $activeProfiles = ([int]$policy.CurrentProfileTypes) -band {{WindowsFirewallProfileMask}}
    if ($activeProfiles -eq 0) { exit 2 }

    # 【端口规则检查误报】1.1 只检查实际活动的域/专用/公用配置；关闭防火墙的配置不要求创建规则。
    $requiredProfiles = 0
    foreach ($profile in @(1, 2, 4)) {
        if (($activeProfiles -band $profile) -eq 0 -or -not $policy.FirewallEnabled($profile)) { continue }
        if ($policy.BlockAllInboundTraffic($profile)) { exit 6 }
        $requiredProfiles = $requiredProfiles -bor $profile
    }
    if ($requiredProfiles -eq 0) { exit 0 }

    # 仅匹配网站实际进程或不限程序的规则；TCP端口支持单值、列表、范围和全部端口。
    function Test-WebsiteRule($rule) {
        $application = [Environment]::ExpandEnvironmentVariables([string]$rule.ApplicationName)
        if ($application -and $application -ne '*' -and (-not $websitePath -or $application -ne $websitePath)) { return $false }
        if ([string]$rule.ServiceName -and [string]$rule.ServiceName -ne '*') { return $false }
        if ([int]$rule.Protocol -eq 256) { return $true }
        foreach ($part in (([string]$rule.LocalPorts) -split ',')) {
            $part = $part.Trim()
            if ($part -eq '*' -or $part -eq '{{port}}' -or
                ($part -match '^(\d+)-(\d+)$' -and {{port}} -ge [int]$Matches[1] -and {{port}} -le [int]$Matches[2])) { return $true }
        }
        return $false
    }
    $rules = @($policy.Rules)
    # 【端口规则检查误报】1.2 活动网络的相关阻止仍优先；不删除阻止规则，不以允许规则绕过阻止。
    foreach ($rule in $rules) {
        if (-not $rule.Enabled -or [int]$rule.Direction -ne 1 -or [int]$rule.Action -ne 0 -or
            (([int]$rule.Profiles -band $requiredProfiles) -eq 0) -or [int]$rule.Protocol -notin @(6, 256)) { continue }
        if (Test-WebsiteRule $rule) { exit 6 }
    }

    $allowedProfiles = 0
    foreach ($profile in @(1, 2, 4)) {
        if (($requiredProfiles -band $profile) -ne 0 -and [int]$policy.DefaultInboundAction($profile) -eq 1) {
            $allowedProfiles = $allowedProfiles -bor $profile
        }
    }
    foreach ($rule in $rules) {
        if (-not $rule.Enabled -or [int]$rule.Direction -ne 1 -or [int]$rule.Action -ne 1 -or
            (([int]$rule.Profiles -band $requiredProfiles) -eq 0) -or [int]$rule.Protocol -notin @(6, 256)) { continue }
        if (-not (Test-WebsiteRule $rule)) { continue }
        # 有具体源端口、地址或接口限制时保留未知范围，不把受限规则当作整个局域网都已放行。
        if ([int]$rule.Protocol -eq 6 -and [string]$rule.RemotePorts -notin @('', '*')) { continue }
        if ([string]$rule.LocalAddresses -notin @('', '*')) { continue }
        if ([string]$rule.InterfaceTypes -notin @('', 'All')) { continue }
        $interfaces = @($rule.Interfaces | Where-Object { $_ -and $_ -ne '*' })
        if ($interfaces.Count -gt 0) { continue }
        $remoteAddresses = @(([string]$rule.RemoteAddresses -split ',') | ForEach-Object { $_.Trim() } | Where-Object { $_ })
        if ($remoteAddresses -notcontains '*' -and $remoteAddresses -notcontains 'LocalSubnet' -and
            -not ($remoteAddresses -contains 'LocalSubnet4' -and $remoteAddresses -contains 'LocalSubnet6')) { continue }
        # 【端口规则检查误报】1.3 名称、覆盖额外网络、远端Any和边缘遍历不是入站不可用的证据。
        $allowedProfiles = $allowedProfiles -bor (([int]$rule.Profiles) -band $requiredProfiles)
    }
    if (($allowedProfiles -band $requiredProfiles) -eq $requiredProfiles) { exit 0 }
    exit {{FirewallRuleMissingExitCode}}
}
catch { exit 2 }
""";
    }

    /// <summary>【防火墙专用公用规则】清理重名/旧标题规则，统一以CalteTra重建规则；
    /// 仅添加Private和Public，并复查新规则是否有效。</summary>
    private static string BuildApplyScript(int port)
    {
        // Deleting any rule with this display name first means a re-apply replaces the rule
        // instead of adding a duplicate.
        string firewallRuleName = FirewallRuleName;
        // The old display name embeds the port, so only the old rule for this same port is
        // removed.
        string obsoleteRuleName = $"ralmeno NAS 网站（TCP {port}）";
        // Removal errors are silenced, but creation and read-back run under Stop, so their
        // failures exit 2. The read-back requires every property to match what was just created,
        // with profile value exactly 6. 'Any' becomes 7 and fails, giving exit 4.
        return $$"""
$ErrorActionPreference = 'Stop'
try {
    $ruleName = '{{firewallRuleName}}'
    $legacyRuleName = '{{obsoleteRuleName}}'

    Get-NetFirewallRule -DisplayName $ruleName -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
    Get-NetFirewallRule -DisplayName $legacyRuleName -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
    # 【防火墙专用公用规则】2.0 固定创建CalteTra规则，同时覆盖Private和Public，来源仍限制为LocalSubnet。
    New-NetFirewallRule -DisplayName $ruleName `
        -Description '允许专用和公用网络中的本地子网设备访问易等 NAS 网站' `
        -Direction Inbound `
        -Action Allow `
        -Enabled True `
        -Profile Private,Public `
        -Protocol TCP `
        -LocalPort {{port}} `
        -RemoteAddress LocalSubnet `
        -EdgeTraversalPolicy Block | Out-Null

    $rule = Get-NetFirewallRule -DisplayName $ruleName -ErrorAction Stop
    $portFilter = $rule | Get-NetFirewallPortFilter -ErrorAction Stop
    $addressFilter = $rule | Get-NetFirewallAddressFilter -ErrorAction Stop
    $profileText = $rule.Profile.ToString()
    $profileValue = 0
    if ($profileText -eq 'Any') { $profileValue = {{WindowsFirewallProfileMask}} }
    else {
        try { $profileValue = [int]$rule.Profile } catch { }
        if ($profileText -match 'Domain') { $profileValue = $profileValue -bor 1 }
        if ($profileText -match 'Private') { $profileValue = $profileValue -bor 2 }
        if ($profileText -match 'Public') { $profileValue = $profileValue -bor 4 }
    }
    $remoteAddresses = @(([string]($addressFilter.RemoteAddress -join ',') -split ',') |
        ForEach-Object { $_.Trim() } |
        Where-Object { $_ })
    $unsupportedAddresses = @($remoteAddresses |
        Where-Object { $_ -notin @('LocalSubnet', 'LocalSubnet4', 'LocalSubnet6') })

    if ($rule.Enabled.ToString() -eq 'True' -and
        $rule.Direction.ToString() -eq 'Inbound' -and
        $rule.Action.ToString() -eq 'Allow' -and
        $portFilter.Protocol.ToString() -eq 'TCP' -and
        $portFilter.LocalPort.ToString() -eq '{{port}}' -and
        $remoteAddresses.Count -gt 0 -and
        $unsupportedAddresses.Count -eq 0 -and
        $rule.EdgeTraversalPolicy.ToString() -eq 'Block' -and
        $profileValue -eq {{RequiredFirewallProfileMask}}) {
        exit 0
    }
    exit 4
}
catch {
    exit 2
}
""";
    }

    /// <summary>返回独立IPv6入站状态：0=IPv6规则已启用，3=规则不存在，7=活动网络的防火墙被关闭；
    /// 其他退出码为CheckFailed。【IPv6入站】本机入站不等于公网可访问。</summary>
    public static Task<WebsiteFirewallRuleState> CheckIpv6Async(
        int port, CancellationToken cancellationToken = default)
        => CheckIpv6Async(port, RunPowerShellAsync, cancellationToken);

    /// <summary>仅检查IPv6普通网站服务规则，不声称防火墙外公网一定可达。0=已允许，3=规则缺失，
    /// 7=防火墙关闭，其他退出码转为CheckFailed。</summary>
    internal static async Task<WebsiteFirewallRuleState> CheckIpv6Async(
        int port, Func<string, bool, CancellationToken, Task<(int ExitCode, bool PermissionDenied)>> execute,
        CancellationToken cancellationToken)
    {
        // The port, the executor and the token are all checked before any process is started.
        ValidatePort(port);
        ArgumentNullException.ThrowIfNull(execute);
        cancellationToken.ThrowIfCancellationRequested();
        // The token is passed to the runner, so cancelling kills the unelevated check process.
        int exitCode = (await execute(BuildIpv6Script(port, apply: false), false, cancellationToken)).ExitCode;
        Ipv6Utils.LogConfig("Firewall.Precheck", $"端口={port}，退出码={exitCode}");
        // A result that arrives after cancellation is discarded rather than mapped to a state.
        cancellationToken.ThrowIfCancellationRequested();
        // Exit 5 (profile policy disallows local inbound rules) and exit 2 both become CheckFailed
        // here. EnsureIpv6Async, by contrast, maps 5 to PolicyBlocked.
        return exitCode switch
        {
            0 => WebsiteFirewallRuleState.Ready,
            FirewallRuleMissingExitCode => WebsiteFirewallRuleState.Missing,
            Ipv6FirewallDisabledExitCode => WebsiteFirewallRuleState.FirewallDisabled,
            _ => WebsiteFirewallRuleState.CheckFailed
        };
    }
    public static Task<WebsiteFirewallApplyState> EnsureIpv6Async(
        int port, CancellationToken cancellationToken = default)
        => EnsureIpv6Async(port, RunPowerShellAsync, cancellationToken);

    internal static async Task<WebsiteFirewallApplyState> EnsureIpv6Async(
        int port,
        Func<string, bool, CancellationToken, Task<(int ExitCode, bool PermissionDenied)>> execute,
        CancellationToken cancellationToken)
    {
        ValidatePort(port);
        ArgumentNullException.ThrowIfNull(execute);
        cancellationToken.ThrowIfCancellationRequested();
        // Built once and reused for the pre-check and both verification runs.
        string checkScript = BuildIpv6Script(port, apply: false);
        var (exitCode, _) = await execute(checkScript, false, cancellationToken);
        Ipv6Utils.LogConfig("Firewall.BeforeApply", $"端口={port}，退出码={exitCode}");
        cancellationToken.ThrowIfCancellationRequested();
        if (exitCode == Ipv6FirewallDisabledExitCode) return WebsiteFirewallApplyState.FirewallDisabled;
        if (exitCode == 0) return WebsiteFirewallApplyState.Success;
        if (exitCode == 5) return WebsiteFirewallApplyState.PolicyBlocked;
        // Exit 2 covers any script exception or unreadable profile state, and it proceeds to the
        // elevated apply like a missing rule. Other codes, such as -1 from the runner, stop here.
        if (exitCode is not (FirewallRuleMissingExitCode or 2)) return WebsiteFirewallApplyState.CheckFailed;

        // The elevated apply receives the token, but on cancel or timeout the runner leaves an
        // elevated process running.
        var (applyExitCode, permissionDenied) = await execute(
            BuildIpv6Script(port, apply: true), true, cancellationToken);
        Ipv6Utils.LogConfig("Firewall.Apply", $"端口={port}，退出码={applyExitCode}，授权失败={permissionDenied}");
        cancellationToken.ThrowIfCancellationRequested();
        // Checked first, because a refused elevation returns -1 as its exit code.
        if (permissionDenied) return WebsiteFirewallApplyState.PermissionDenied;
        if (applyExitCode == Ipv6FirewallDisabledExitCode) return WebsiteFirewallApplyState.FirewallDisabled;
        if (applyExitCode == 5) return WebsiteFirewallApplyState.PolicyBlocked;
        // Exit 4 means the elevated script wrote the rule but its own re-test did not accept it.
        // Verification then runs again without elevation before deciding.
        if (applyExitCode is not (0 or 4)) return WebsiteFirewallApplyState.Failed;

        int verifyExitCode = (await execute(
            checkScript, false, cancellationToken)).ExitCode;
        Ipv6Utils.LogConfig("Firewall.Verify", $"端口={port}，退出码={verifyExitCode}");
        cancellationToken.ThrowIfCancellationRequested();
        // A single retry runs after 500 ms when verification reports the rule missing, or reports
        // 2 after an apply that exited 4.
        if (verifyExitCode == FirewallRuleMissingExitCode ||
            (applyExitCode == 4 && verifyExitCode == 2))
        {
            // 留出500毫秒让Windows防火墙提交状态，
            // 避免首次复查误报失败。
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            verifyExitCode = (await execute(
                checkScript, false, cancellationToken)).ExitCode;
            Ipv6Utils.LogConfig("Firewall.VerifyRetry", $"端口={port}，退出码={verifyExitCode}");
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (verifyExitCode == Ipv6FirewallDisabledExitCode)
            return WebsiteFirewallApplyState.FirewallDisabled;
        if (verifyExitCode == 5)
            return WebsiteFirewallApplyState.PolicyBlocked;
        // Exit 2 on both unelevated runs is forgiven only when the elevated apply exited 0.
        // Example: pre-check 2, apply 0, verify 2 gives Success, while pre-check 3, apply 0,
        // verify 2 gives Failed.
        return verifyExitCode == 0 || (applyExitCode == 0 && exitCode == 2 && verifyExitCode == 2)
            ? WebsiteFirewallApplyState.Success
            : WebsiteFirewallApplyState.Failed;
    }

    /// <summary>
    /// Every state other than Success and the four named ones, including NotApplied, falls to the
    /// generic add-or-verify failure text.
    /// </summary>
    public static string GetIpv6FailureMessage(WebsiteFirewallApplyState state)
        => state switch
        {
            WebsiteFirewallApplyState.Success => string.Empty,
            WebsiteFirewallApplyState.PermissionDenied => "未授权添加IPv6入站规则，尚未发送本次开启请求。请允许管理员授权后重试。",
            WebsiteFirewallApplyState.PolicyBlocked => "Windows策略禁止本地入站放行，尚未发送本次开启请求。请联系电脑管理员。",
            WebsiteFirewallApplyState.CheckFailed => "无法检查IPv6入站规则，尚未发送本次开启请求。请以管理员身份运行后重试。",
            WebsiteFirewallApplyState.FirewallDisabled => "当前有活动网络的 Windows 防火墙已关闭。请开启后，点击“重试自动配置”。",
            _ => "IPv6入站规则添加或复查失败，尚未发送本次开启请求。请检查Windows防火墙后重试。"
        };

    /// <summary>
    /// Recognises a message by exact ordinal comparison against the texts of the five failure
    /// states. A null message never matches, and NotApplied's text counts because it shares
    /// Failed's wording.
    /// </summary>
    public static bool IsIpv6FailureMessage(string? message)
        => new[] {
            WebsiteFirewallApplyState.PermissionDenied,
            WebsiteFirewallApplyState.PolicyBlocked,
            WebsiteFirewallApplyState.CheckFailed,
            WebsiteFirewallApplyState.Failed,
            WebsiteFirewallApplyState.FirewallDisabled
        }.Any(state => string.Equals(message, GetIpv6FailureMessage(state), StringComparison.Ordinal));

    /// <summary>只创建/改这条本应用规则；保留非Any阻止、其他应用、专用规则和企业策略。</summary>
    private static string BuildIpv6Script(int port, bool apply)
    {
        // Validated again because this builder writes the port straight into the script.
        ValidatePort(port);
        // Invariant culture keeps the port as plain ASCII digits in the script and in the '-eq'
        // comparisons against the firewall's port text.
        string portText = port.ToString(CultureInfo.InvariantCulture);
        // Becomes a PowerShell boolean literal that chooses check mode (exit 3 when missing) or
        // apply mode.
        string applyText = apply ? "$true" : "$false";
        // Lookup by fixed rule name treats only the two not-found error ids as "no rule"; any
        // other error exits 2. The test accepts an ActiveStore rule only if every filter equals
        // the shape created below: TCP, a single local port, 2000::/3 on both sides, everything
        // else Any, and no authentication. The exits are: no active profile or an unknown enabled
        // state 2, a disabled active profile 7, disallowed local inbound rules 5, and an accepted
        // rule 0. In apply mode a PersistentStore rule is created when absent, or reset, which
        // also moves it to a new port.
        return $$"""
$ErrorActionPreference = 'Stop'
try {
    $ruleName = 'CalteTraIPv6'
    $apply = {{applyText}}
    # 【IPv6启用检查】2.1 独立固定名称/实际端口；换端口修复同一条规则，不累计旧端口；不改任何其他规则。
    # 【IPv6入站规则复查】1.1 仅接受明确的按名称找不到规则，CIM 访问错误交给外层处理。
    function Get-ObsaRixIpv6Rule($store) {
        try {
            Get-NetFirewallRule -PolicyStore $store -Name $ruleName -ErrorAction Stop
        }
        catch {
            if ($_.FullyQualifiedErrorId -notin @(
                'CmdletizationQuery_NotFound_InstanceID,Get-NetFirewallRule',
                'CmdletizationQuery_NotFound_Name,Get-NetFirewallRule')) { throw }
        }
    }
    function Test-ObsaRixIpv6Rule {
        $rules = @(Get-ObsaRixIpv6Rule 'ActiveStore')
        foreach ($rule in $rules) {
            if ($rule.Enabled.ToString() -ne 'True' -or $rule.Direction.ToString() -ne 'Inbound' -or
                $rule.Action.ToString() -ne 'Allow' -or $rule.Profile.ToString() -ne 'Any' -or
                $rule.EdgeTraversalPolicy.ToString() -ne 'Block') { continue }
            $ports = $rule | Get-NetFirewallPortFilter -ErrorAction Stop
            $addresses = $rule | Get-NetFirewallAddressFilter -ErrorAction Stop
            $application = $rule | Get-NetFirewallApplicationFilter -ErrorAction Stop
            $service = $rule | Get-NetFirewallServiceFilter -ErrorAction Stop
            $interfaces = $rule | Get-NetFirewallInterfaceFilter -ErrorAction Stop
            $interfaceTypes = $rule | Get-NetFirewallInterfaceTypeFilter -ErrorAction Stop
            $security = $rule | Get-NetFirewallSecurityFilter -ErrorAction Stop
            if ($ports.Protocol.ToString() -notin @('TCP','6') -or
                @($ports.LocalPort).Count -ne 1 -or [string]$ports.LocalPort -ne '{{portText}}' -or
                [string]$ports.RemotePort -ne 'Any' -or
                @($addresses.LocalAddress).Count -ne 1 -or [string]$addresses.LocalAddress -ne '2000::/3' -or
                @($addresses.RemoteAddress).Count -ne 1 -or [string]$addresses.RemoteAddress -ne '2000::/3' -or
                [string]$application.Program -ne 'Any' -or
                ([string]$application.Package -notin @('','Any')) -or
                [string]$service.Service -ne 'Any' -or [string]$interfaces.InterfaceAlias -ne 'Any' -or
                [string]$interfaceTypes.InterfaceType -ne 'Any' -or
                [string]$security.Authentication -ne 'NotRequired' -or [string]$security.Encryption -ne 'NotRequired' -or
                [string]$security.LocalUser -ne 'Any' -or [string]$security.RemoteUser -ne 'Any' -or
                [string]$security.RemoteMachine -ne 'Any') { continue }
            return $true
        }
        return $false
    }
    # 【IPv6防火墙关闭检测】1.0 以 ActiveStore 的有效开关为准，先确认每个活动配置，再检查规则及入站策略。
    $policy = New-Object -ComObject HNetCfg.FwPolicy2
    $activeMask = ([int]$policy.CurrentProfileTypes) -band {{WindowsFirewallProfileMask}}
    if ($activeMask -eq 0)
    {
        exit 2
    }
    $profiles = @(Get-NetFirewallProfile -PolicyStore ActiveStore -ErrorAction Stop)
    $profileMasks = @{
        Domain = 1
        Private = 2
        Public = 4
    }
    $enabledMask = 0
    $policyBlocked = $false
    foreach ($profile in $profiles)
    {
        $mask = [int]$profileMasks[[string]$profile.Name]
        if (($activeMask -band $mask) -eq 0)
        {
            continue
        }
        $enabled = [string]$profile.Enabled
        if ($enabled -eq 'False')
        {
            exit {{Ipv6FirewallDisabledExitCode}}
        }
        if ($enabled -eq 'True')
        {
            $enabledMask = $enabledMask -bor $mask
            if ([string]$profile.AllowInboundRules -eq 'False' -or [string]$profile.AllowLocalFirewallRules -eq 'False')
            {
                $policyBlocked = $true
            }
        }
    }
    if ($enabledMask -ne $activeMask)
    {
        exit 2
    }
    if ($policyBlocked)
    {
        exit 5
    }
    if (Test-ObsaRixIpv6Rule) { exit 0 }
    if (-not $apply) { exit 3 }
    $existing = @(Get-ObsaRixIpv6Rule 'PersistentStore')
    if ($existing.Count -eq 0) {
        New-NetFirewallRule -PolicyStore PersistentStore -Name $ruleName -DisplayName $ruleName `
            -Description 'ObsaRix NAS IPv6 public inbound TCP; no IPv4; does not guarantee public reachability.' `
            -Enabled True -Direction Inbound -Action Allow -Profile Any -Protocol TCP `
            -LocalPort {{portText}} -RemotePort Any -LocalAddress '2000::/3' -RemoteAddress '2000::/3' `
            -Program Any -Service Any -InterfaceType Any -InterfaceAlias Any `
            -Authentication NotRequired -Encryption NotRequired -LocalUser Any -RemoteUser Any -RemoteMachine Any `
            -EdgeTraversalPolicy Block | Out-Null
    } else {
        # 只修复本应用固定名称，不改其他应用、内网规则、阻止规则或企业策略。
        Set-NetFirewallRule -PolicyStore PersistentStore -Name $ruleName `
            -Enabled True -Direction Inbound -Action Allow -Profile Any -Protocol TCP `
            -LocalPort {{portText}} -RemotePort Any -LocalAddress '2000::/3' -RemoteAddress '2000::/3' `
            -Program Any -Service Any -InterfaceType Any -InterfaceAlias Any `
            -Authentication NotRequired -Encryption NotRequired -LocalUser Any -RemoteUser Any -RemoteMachine Any `
            -EdgeTraversalPolicy Block | Out-Null
    }
    if (Test-ObsaRixIpv6Rule) { exit 0 }
    exit 4
} catch { exit 2 }
""";
    }

    /// <summary>
    /// Runs a script and reports its exit code, with -1 for no start, a timeout or an error.
    /// PermissionDenied is true only when starting the process fails with one of the two caught
    /// native errors.
    /// </summary>
    private static async Task<(int ExitCode, bool PermissionDenied)> RunPowerShellAsync(
        string script, bool elevate, CancellationToken cancellationToken = default)
    {
        // -EncodedCommand takes base64 of UTF-16LE text, so the script needs no quoting on the
        // command line.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // The runas verb only takes effect with UseShellExecute, so elevated runs go through the
        // shell and unelevated runs start the process directly.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(
                Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = elevate,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = elevate ? "runas" : string.Empty
        };
        startInfo.ArgumentList.Add("-NoLogo");
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-EncodedCommand");
        startInfo.ArgumentList.Add(encoded);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Started on the thread pool, since starting with runas waits while the elevation
            // prompt is open. A null process becomes -1.
            using var process = await Task.Run(() => Process.Start(startInfo));
            if (process is null) return (-1, false);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The caller's token and a 60-second limit share one linked source, so either one ends
            // the wait.
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                if (!elevate)
                {
                    // 取消或60秒超时后终止未提升的脚本；
                    // 提升的防火墙脚本由Windows继续运行，因为当前进程可能没有终止权。
                    try { process.Kill(entireProcessTree: true); }
                    catch { }
                }
                // A caller cancellation propagates as an exception, while a plain timeout returns
                // -1, which callers map to CheckFailed or Failed.
                cancellationToken.ThrowIfCancellationRequested();
                return (-1, false);
            }
            return (process.ExitCode, false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Win32Exception ex) when (ex.NativeErrorCode is 1223 or 5)
        {
            return (-1, true);
        }
        catch
        {
            // Any other start or wait failure reads as an ordinary failure with exit code -1.
            return (-1, false);
        }
    }
}

/// <summary>
/// Check results mapped from script exit codes; Desktop is never produced by the methods in this
/// class.
/// </summary>
public enum WebsiteFirewallRuleState
{
    Ready,
    /// <summary>
    /// From exit 3 in either check script.
    /// </summary>
    Missing,
    /// <summary>
    /// Any exit code without a dedicated mapping, including -1 from the runner.
    /// </summary>
    CheckFailed,
    /// <summary>
    /// Produced only by the IPv4 check (exit 6).
    /// </summary>
    Blocked,
    /// <summary>
    /// Produced only by the IPv6 check (exit 7).
    /// </summary>
    FirewallDisabled,
    /// <summary>
    /// Set by the desktop, never by a check: the site stopped, the account changed or the port
    /// moved before the result could be used.
    /// </summary>
    Desktop
}

/// <summary>
/// Outcomes of the Ensure methods. The first six take the implicit values 0 to 5, and NotApplied is
/// pinned to 100.
/// </summary>
public enum WebsiteFirewallApplyState
{
    Success,
    /// <summary>
    /// Set only when the runner's elevated start fails with one of its two caught native errors.
    /// </summary>
    PermissionDenied,
    Failed,
    /// <summary>
    /// The IPv4 path gives this for a Blocked check, and the IPv6 path for exit 5.
    /// </summary>
    PolicyBlocked,
    CheckFailed,
    FirewallDisabled,
    /// <summary>
    /// Set by the desktop, never by a check: the site is stopped or the account does not match,
    /// so the firewall was not touched.
    /// </summary>
    NotApplied = 100
}

internal enum MessageDialogKind { Success, Information, Warning, Error, Question }
