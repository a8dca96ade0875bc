using Xunit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlriVio.Agent.Tray.Views.Tabs;

[assembly: AvaloniaTestApplication(typeof(AlriVio.Agent.Tray.Tests.HeadlessApp))]

namespace AlriVio.Agent.Tray.Tests;

public static class HeadlessApp
{
    /// <summary>
    /// The headless platform lets views be created and shown without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class EnrollmentTabTests
{
    [AvaloniaFact]
    public void An_empty_code_is_refused_before_anything_is_sent()
    {
        var tab = new EnrollmentTabView();
        new Window { Content = tab }.Show();
        tab.EnableInput();
        var button = tab.FindControl<Button>("PrimaryButton")!;
        var status = tab.FindControl<Border>("StatusBorder")!;
        // With no code typed the button starts disabled, so the click below must not submit
        // anything.
        Assert.False(button.IsEnabled);

        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A submitted code with the service down would show the no-response error at once.
        Assert.False(status.IsVisible);

        // With no service running, a non-empty code ends in the no-response message once the
        // dispatcher has run its queued jobs.
        tab.FindControl<TextBox>("CodeBox")!.Text = "ABC123";
        Dispatcher.UIThread.RunJobs();
        Assert.True(status.IsVisible);
        Assert.Equal("The agent service did not respond. Make sure it is running and try again.",
            tab.FindControl<TextBlock>("StatusText")!.Text);
    }
}
