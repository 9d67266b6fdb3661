using System;
using System.Windows;
using DeskNote.Models;
using DeskNote.Services;

namespace DeskNote.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Raised after each change is written into the settings. App applies it to the note and
    /// schedules the save through MainWindow.
    /// </summary>
    public event EventHandler? SettingsChanged;

    private readonly AppSettings _settings;

    // The storage is not kept: App saves the settings through MainWindow's debounced save.
    public SettingsWindow(AppSettings settings, StorageService storage)
    {
        InitializeComponent();
        _settings = settings;

        OpacitySlider.Value = settings.BackgroundOpacity;
        BackgroundColorBox.Text = settings.BackgroundColor;
        TextColorBox.Text = settings.TextColor;
        AccentColorBox.Text = settings.AccentColor;
        FontSizeSlider.Value = settings.FontSize;
        AutoFadeCheckBox.IsChecked = settings.AutoFadeToolbar;

        // The handlers are attached only now, so filling the controls above writes nothing back.
        OpacitySlider.ValueChanged += (_, _) => Change(() => _settings.BackgroundOpacity = OpacitySlider.Value);
        FontSizeSlider.ValueChanged += (_, _) => Change(() => _settings.FontSize = FontSizeSlider.Value);
        // Colours are written as typed; ApplyAppearance falls back to the default for text that
        // ColorConverter can't read.
        BackgroundColorBox.TextChanged += (_, _) => Change(() => _settings.BackgroundColor = BackgroundColorBox.Text.Trim());
        TextColorBox.TextChanged += (_, _) => Change(() => _settings.TextColor = TextColorBox.Text.Trim());
        AccentColorBox.TextChanged += (_, _) => Change(() => _settings.AccentColor = AccentColorBox.Text.Trim());
        AutoFadeCheckBox.Click += (_, _) => Change(() => _settings.AutoFadeToolbar = AutoFadeCheckBox.IsChecked == true);
    }

    private void Change(Action write)
    {
        write();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
