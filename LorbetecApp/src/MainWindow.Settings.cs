using System.Windows;
using System.Windows.Controls;
using Lorbetec.App.Services;
using Lorbetec.Core;
using Lorbetec.Core.Phone;
using Lorbetec.Core.Text;

namespace Lorbetec.App;

public sealed partial class MainWindow
{
    /// <summary>The audio devices, a test tone and a microphone test with its level. A test stops
    /// when asked and when the section is left.</summary>
    private FrameworkElement MicTest()
    {
        var panel = Page(AppSection.Mic);
        panel.Children.Add(Line(Loc.Current["mic.output"]));
        var output = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(output);
        panel.Children.Add(Line(Loc.Current["mic.input"]));
        var input = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(input);
        // Filling the lists selects the saved devices; only a choice the user makes is applied.
        var filling = false;
        output.SelectionChanged += (_, _) =>
        {
            if (!filling && output.SelectedItem is string name)
                _session.UseAudioDevice(render: name);
        };
        input.SelectionChanged += (_, _) =>
        {
            if (!filling && input.SelectedItem is string name)
                _session.UseAudioDevice(capture: name);
        };

        var meter = new ProgressBar { Maximum = 100, Height = 8, Margin = new Thickness(0, 16, 0, 0) };
        var error = Error();
        void Stop()
        {
            _session.Phone.StopAudioTest();
            meter.Value = 0;
        }
        // One test at a time; the phone refuses both while a call is live.
        void Test(Func<int> start)
        {
            Stop();
            error.Text = start() < 0 ? Loc.Current["mic.refused"] : "";
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { Primary(Loc.Current["mic.tone"], () => Test(_session.Phone.PlayTone)), Primary(Loc.Current["mic.monitor"], () => Test(_session.Phone.StartMonitor)) })
        {
            button.Margin = new Thickness(0, 16, 8, 0);
            buttons.Children.Add(button);
        }
        var stop = Link(Loc.Current["mic.stop"], Stop);
        stop.Margin = new Thickness(8, 16, 0, 0);
        buttons.Children.Add(stop);
        panel.Children.Add(buttons);
        panel.Children.Add(meter);
        panel.Children.Add(error);

        void Level(int level) => meter.Value = level;
        panel.Loaded += (_, _) =>
        {
            _session.RefreshAudioDevices();
            filling = true;
            output.ItemsSource = _session.Phone.Devices.Where(device => device.Output).Select(device => device.Name).ToList();
            output.SelectedItem = _session.Settings.PlaybackDevice;
            input.ItemsSource = _session.Phone.Devices.Where(device => device.Input).Select(device => device.Name).ToList();
            input.SelectedItem = _session.Settings.CaptureDevice;
            filling = false;
            _session.Phone.LevelChanged += Level;
        };
        panel.Unloaded += (_, _) =>
        {
            _session.Phone.LevelChanged -= Level;
            Stop();
        };
        return panel;
    }

    /// <summary>The preferences, each saved as it changes, the caller-ID name, the log, the
    /// version, the privacy policy and logging out.</summary>
    private FrameworkElement SettingsPane()
    {
        var settings = _session.Settings;
        var panel = Page(AppSection.Settings);
        panel.Children.Add(Line(Loc.Current["settings.language"]));
        var languages = new Border { Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var language = Enum.TryParse<LanguageChoice>(settings.Language, ignoreCase: true, out var choice) ? choice : LanguageChoice.Device;
        Ui.Segments(languages, [Loc.Current["language.device"], Loc.Current["language.french"], Loc.Current["language.english"], Loc.Current["language.spanish"]], (int)language, index =>
        {
            settings.Language = ((LanguageChoice)index).ToString().ToLowerInvariant();
            settings.Save();
            Loc.Load(settings.Language);
            // The shell is built again, so every text of the window is in the new language.
            ShowScreen(AppScreen.Shell);
        });
        panel.Children.Add(languages);

        panel.Children.Add(Switch(Loc.Current["settings.hideMyNumber"], settings.HideMyNumber, on => settings.HideMyNumber = on));
        panel.Children.Add(Switch(Loc.Current["settings.notifications"], settings.Notifications, on => settings.Notifications = on));
        panel.Children.Add(Switch(Loc.Current["settings.startWithWindows"], settings.StartWithWindows, on =>
        {
            settings.StartWithWindows = on;
            StartupRegistration.Apply(on);
        }));

        panel.Children.Add(Line(Loc.Current["settings.callerId"]));
        var callerId = new TextBox { Text = _session.Secrets.CallerIdOverride ?? "", Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(callerId);
        panel.Children.Add(Link(Loc.Current["settings.callerIdSave"], () =>
        {
            // A name that sanitizes to nothing clears the override, and calls go out under the default again.
            var name = CallerIdName.Sanitize(callerId.Text);
            _session.Secrets.CallerIdOverride = name;
            _session.Phone.SetDisplayName(_session.CallerIdDisplayName());
            callerId.Text = name ?? "";
        }));

        Button? clearLog = null;
        clearLog = Link(Loc.Current["settings.clearLog"], () =>
        {
            DiagnosticLog.Clear();
            clearLog!.Content = Loc.Current["settings.logCleared"];
        });
        panel.Children.Add(clearLog);
        panel.Children.Add(Link(Loc.Current["settings.privacy"], () =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ProductInfo.PrivacyUrl(Loc.Current.Language)) { UseShellExecute = true })));
        var version = Line($"{Loc.Current["settings.version"]} {ProductInfo.VersionLabel}");
        version.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");
        panel.Children.Add(version);

        var logout = Primary(Loc.Current["settings.logout"], async () =>
        {
            await _session.LogoutAsync();
            ShowScreen(AppScreen.Login);
        });
        logout.SetResourceReference(BackgroundProperty, "Hangup");
        // Enter in the caller-ID field must not sign out.
        logout.IsDefault = false;
        panel.Children.Add(logout);
        return panel;
    }

    /// <summary>A preference that is on or off, saved as soon as it is switched.</summary>
    private CheckBox Switch(string text, bool on, Action<bool> set)
    {
        var box = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 12, 0, 0) };
        box.SetResourceReference(ForegroundProperty, "Fg");
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            _session.Settings.Save();
        };
        return box;
    }
}
