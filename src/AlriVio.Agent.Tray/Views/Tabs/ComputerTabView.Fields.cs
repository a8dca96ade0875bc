using Avalonia.Controls;
using Avalonia.Controls.Shapes;

namespace AlriVio.Agent.Tray.Views.Tabs;

/// <summary>
/// The named controls of the layout BuildLayout makes in code (this view has no .axaml), taken
/// from its name scope as a XAML view's generated fields would be.
/// </summary>
public partial class ComputerTabView
{
    /// <summary>
    /// Each field is set once by InitializeComponent. A name missing from the scope leaves the
    /// field null until its first use throws, and a control of another type makes the cast throw
    /// during construction.
    /// </summary>
    private Ellipse StatusPulse = null!;
    private Ellipse StatusDot = null!;
    private TextBlock StatusText = null!;
    private TextBlock UptimeText = null!;
    private TextBlock CpuText = null!;
    private TextBlock RamText = null!;
    private TextBlock DiskText = null!;
    private TextBlock GuardSubtitle = null!;
    private TextBlock GuardStatusPillText = null!;
    private TextBlock CheckBehavior = null!;
    private TextBlock CheckCanary = null!;
    private TextBlock CheckFolders = null!;
    private TextBlock CheckNetwork = null!;
    private TextBlock LastThreatText = null!;
    private TextBlock EngineHealthText = null!;
    private TextBlock CanaryStatusText = null!;
    private TextBlock SecurityVal = null!;
    private TextBlock UpdatesVal = null!;
    private TextBlock BackupVal = null!;
    private TextBlock RemoteVal = null!;
    private TextBlock PatchRebootCountdownText = null!;
    private TextBlock AgentVersionText = null!;
    private TextBlock MachineText = null!;
    private TextBlock EnrolledText = null!;
    private TextBlock FooterText = null!;
    private Border GuardStatusPill = null!;
    private Border RebootBanner = null!;
    private Border PatchRebootPanel = null!;
    private StackPanel GuardDetailsPanel = null!;
    private Button BtnToggleGuardDetails = null!;
    private Button BtnPatchDefer1h = null!;
    private Button BtnPatchDefer4h = null!;
    private Button BtnResetEnrollment = null!;

    /// <summary>
    /// BuildLayout must run first, because it creates the controls and registers the names that are
    /// looked up here.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
        var scope = NameScope.GetNameScope(this)!;
        TControl Find<TControl>(string name) => (TControl)scope.Find(name)!;

        StatusPulse = Find<Ellipse>(nameof(StatusPulse));
        StatusDot = Find<Ellipse>(nameof(StatusDot));
        StatusText = Find<TextBlock>(nameof(StatusText));
        UptimeText = Find<TextBlock>(nameof(UptimeText));
        CpuText = Find<TextBlock>(nameof(CpuText));
        RamText = Find<TextBlock>(nameof(RamText));
        DiskText = Find<TextBlock>(nameof(DiskText));
        GuardSubtitle = Find<TextBlock>(nameof(GuardSubtitle));
        GuardStatusPillText = Find<TextBlock>(nameof(GuardStatusPillText));
        CheckBehavior = Find<TextBlock>(nameof(CheckBehavior));
        CheckCanary = Find<TextBlock>(nameof(CheckCanary));
        CheckFolders = Find<TextBlock>(nameof(CheckFolders));
        CheckNetwork = Find<TextBlock>(nameof(CheckNetwork));
        LastThreatText = Find<TextBlock>(nameof(LastThreatText));
        EngineHealthText = Find<TextBlock>(nameof(EngineHealthText));
        CanaryStatusText = Find<TextBlock>(nameof(CanaryStatusText));
        SecurityVal = Find<TextBlock>(nameof(SecurityVal));
        UpdatesVal = Find<TextBlock>(nameof(UpdatesVal));
        BackupVal = Find<TextBlock>(nameof(BackupVal));
        RemoteVal = Find<TextBlock>(nameof(RemoteVal));
        PatchRebootCountdownText = Find<TextBlock>(nameof(PatchRebootCountdownText));
        AgentVersionText = Find<TextBlock>(nameof(AgentVersionText));
        MachineText = Find<TextBlock>(nameof(MachineText));
        EnrolledText = Find<TextBlock>(nameof(EnrolledText));
        FooterText = Find<TextBlock>(nameof(FooterText));
        GuardStatusPill = Find<Border>(nameof(GuardStatusPill));
        RebootBanner = Find<Border>(nameof(RebootBanner));
        PatchRebootPanel = Find<Border>(nameof(PatchRebootPanel));
        GuardDetailsPanel = Find<StackPanel>(nameof(GuardDetailsPanel));
        BtnToggleGuardDetails = Find<Button>(nameof(BtnToggleGuardDetails));
        BtnPatchDefer1h = Find<Button>(nameof(BtnPatchDefer1h));
        BtnPatchDefer4h = Find<Button>(nameof(BtnPatchDefer4h));
        BtnResetEnrollment = Find<Button>(nameof(BtnResetEnrollment));
    }
}
