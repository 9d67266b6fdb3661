/*
 * Hosts a desktop sticky-note window with a notes tab and a to-do tab, and persists its text,
 * to-do list and settings through the injected StorageService. Edits mark a dirty flag and restart
 * a 300 ms DispatcherTimer per data kind, so a burst of changes is written once; deactivation,
 * hiding, closing and PrepareForExit flush all pending writes at once. Window geometry, tab
 * choice, lock and visibility live in the shared AppSettings object and are saved the same way.
 * DesktopWindowHelper keeps the window attached to the desktop layer across load, restore and
 * show. The window cancels ordinary close requests and hides instead, until PrepareForExit allows
 * the real close.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DeskNote.Models;
using DeskNote.Native;
using DeskNote.Services;

namespace DeskNote.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Raised when the settings button is clicked, so a listener outside this window can respond.
    /// </summary>
    public event EventHandler? SettingsRequested;
    /// <summary>
    /// Raised after ToggleLock flips IsLocked and has reapplied the visuals.
    /// </summary>
    public event EventHandler? LockStateChanged;
    /// <summary>
    /// Raised after HideToTray or ShowFromTray has changed the visibility and saved it.
    /// </summary>
    public event EventHandler? VisibilityStateChanged;

    /// <summary>
    /// Bound as the items source of the to-do list, so inserts and removals here update the list on
    /// screen directly.
    /// </summary>
    private readonly ObservableCollection<TodoItem> _todos = new();
    private readonly StorageService _storage;
    /// <summary>
    /// Shared settings object; this window writes position, size, tab, lock and visibility into it
    /// and saves it through _storage.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly DesktopWindowHelper _desktopHelper;
    /// <summary>
    /// One debounce timer per data kind; each tick stops its own timer first, so a save runs once
    /// per burst rather than every 300 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _notesSaveTimer;
    private readonly System.Windows.Threading.DispatcherTimer _todosSaveTimer;
    private readonly System.Windows.Threading.DispatcherTimer _settingsSaveTimer;

    /// <summary>
    /// Dirty flags gate the SaveXxxNow methods: a save with a clean flag does nothing, and a failed
    /// save leaves the flag set so the next flush retries.
    /// </summary>
    private bool _notesDirty;
    private bool _todosDirty;
    private bool _settingsDirty;
    /// <summary>
    /// Stays false until PrepareForExit, so the Closing handler turns every other close into a
    /// hide.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while the constructor loads data and restores bounds, so the text-change and bounds
    /// handlers fired by that setup do not mark anything dirty or schedule saves.
    /// </summary>
    private bool _isLoading = true;

    public MainWindow(StorageService storage, AppSettings settings)
    {
        InitializeComponent();

        _storage = storage;
        _settings = settings;
        _desktopHelper = new DesktopWindowHelper(this);

        _notesSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _notesSaveTimer.Tick += (_, _) =>
        {
            _notesSaveTimer.Stop();
            SaveNotesNow();
        };

        _todosSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _todosSaveTimer.Tick += (_, _) =>
        {
            _todosSaveTimer.Stop();
            SaveTodosNow();
        };

        _settingsSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _settingsSaveTimer.Tick += (_, _) =>
        {
            _settingsSaveTimer.Stop();
            SaveSettingsNow();
        };

        // Events are hooked before LoadInitialData and RestoreWindowBounds run, so the handlers
        // see setting Text, Left and Size; the _isLoading guards are what keep those setup changes
        // from being saved.
        TodosItemsControl.ItemsSource = _todos;

        SourceInitialized += MainWindow_SourceInitialized;
        Loaded += MainWindow_Loaded;
        // Flushes as soon as the window loses activation, so pending edits are not left waiting
        // for the 300 ms timers.
        Deactivated += (_, _) => FlushAllSaves();
        LocationChanged += MainWindow_BoundsChanged;
        SizeChanged += MainWindow_BoundsChanged;
        StateChanged += MainWindow_StateChanged;
        Closing += MainWindow_Closing;

        LoadInitialData();
        RestoreWindowBounds();
        ApplyAppearance();
        // SwitchTab also normalises ActiveTab, and because _isLoading is still true here it does
        // not schedule a settings save.
        SwitchTab(_settings.ActiveTab);

        _isLoading = false;
    }

    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // Attach runs when the native window handle first exists, before the Loaded-time steps
        // below.
        _desktopHelper.Attach();
    }

    private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // These three steps run in this order after load: tool-window style, then owner binding,
        // then pushing the window to the desktop layer.
        _desktopHelper.ApplyToolWindowStyle();
        _desktopHelper.BindToDesktopOwner();
        _desktopHelper.SendToDesktopLayer();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // 禁止最小化，避免变成独立窗口
        if (WindowState == WindowState.Minimized)
        {
            // A minimize is undone at once and the desktop binding is rechecked, so the window
            // stays in normal state.
            WindowState = WindowState.Normal;
            _desktopHelper.EnsureDesktopBinding();
        }
    }

    private void MainWindow_BoundsChanged(object? sender, EventArgs e)
    {
        // Skips the moves and resizes that RestoreWindowBounds and layout make before the window
        // is loaded.
        if (_isLoading || !IsLoaded)
            return;

        _settings.Left = Left;
        _settings.Top = Top;
        _settings.Width = Width;
        _settings.Height = Height;
        ScheduleSaveSettings();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose)
        {
            // Cancelling here keeps the window alive; it is hidden and its visibility saved
            // instead.
            e.Cancel = true;
            HideToTray();
            return;
        }

        // Only reached after PrepareForExit set _allowClose, so data is flushed before the desktop
        // helper is disposed.
        FlushAllSaves();
        _desktopHelper.Dispose();
    }

    public void PrepareForExit()
    {
        _allowClose = true;
        // Passing true forces SaveNotesNow to write and pass forceBackup even when the notes are
        // clean.
        FlushAllSaves(true);
    }

    private void LoadInitialData()
    {
        // Runs while _isLoading is true, so setting Text here does not mark the notes dirty.
        NotesTextBox.Text = _storage.LoadNotes();

        _todos.Clear();
        foreach (var todo in _storage.LoadTodos())
            _todos.Add(todo);

        // Sets the badge from the freshly loaded list; the status line only changes if the to-do
        // tab is active.
        UpdateTodoCounters();
    }

    private void RestoreWindowBounds()
    {
        // Size is clamped to the window's minimum and a 1400 cap before it is used in the position
        // math below.
        Width = Math.Clamp(_settings.Width, MinWidth, 1400);
        Height = Math.Clamp(_settings.Height, MinHeight, 1400);

        var area = SystemParameters.WorkArea;
        // NaN Left or Top means no position was stored: the window goes near the top-right of the
        // work area, e.g. right 1920 and width 340 gives Left = max(area.Left+20, 1544) = 1544
        // when area.Left is 0.
        if (double.IsNaN(_settings.Left) || double.IsNaN(_settings.Top))
        {
            Left = Math.Max(area.Left + 20, area.Right - Width - 36);
            Top = area.Top + 48;
            _settings.Left = Left;
            _settings.Top = Top;
            return;
        }

        var virtLeft = SystemParameters.VirtualScreenLeft;
        var virtTop = SystemParameters.VirtualScreenTop;
        var virtRight = virtLeft + SystemParameters.VirtualScreenWidth;
        var virtBottom = virtTop + SystemParameters.VirtualScreenHeight;

        // Keeps at least 80 px of the window across the virtual screen horizontally and its top 60
        // px above the bottom; e.g. a virtual screen 0..1920 with width 340 clamps Left to
        // -260..1840.
        Left = Math.Clamp(_settings.Left, virtLeft - Width + 80, virtRight - 80);
        Top = Math.Clamp(_settings.Top, virtTop, virtBottom - 60);
    }

    public void ResetPositionToDefault()
    {
        var area = SystemParameters.WorkArea;
        // Uses the same placement rule as the no-saved-position case in RestoreWindowBounds, with
        // a fixed 340x440 size, then shows the window in case it was hidden.
        Width = 340;
        Height = 440;
        Left = Math.Max(area.Left + 20, area.Right - Width - 36);
        Top = area.Top + 48;
        _settings.Left = Left;
        _settings.Top = Top;
        _settings.Width = Width;
        _settings.Height = Height;
        ScheduleSaveSettings();
        ShowFromTray();
    }

    public void ApplyAppearance()
    {
        // Each colour falls back to a fixed default when the stored string is empty or does not
        // parse.
        var bg = ParseColorOrDefault(_settings.BackgroundColor, Color.FromRgb(255, 248, 197));
        var text = ParseColorOrDefault(_settings.TextColor, Color.FromRgb(43, 38, 25));
        var accent = ParseColorOrDefault(_settings.AccentColor, Color.FromRgb(217, 155, 0));

        // BackgroundOpacity is a percentage mapped to alpha: 50 gives 127.5, rounded to 128; the
        // clamp keeps alpha at least 1, so 0 percent gives alpha 1 rather than 0.
        var bgBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(Math.Round(_settings.BackgroundOpacity / 100.0 * 255.0), 1, 255), bg.R, bg.G, bg.B));
        var textBrush = new SolidColorBrush(text);
        var accentBrush = new SolidColorBrush(accent);

        // Perceived brightness of the background in 0..1; e.g. the default (255,248,197) gives
        // about 0.96, above 0.55, so the border and input background use translucent black rather
        // than white.
        var luma = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) / 255.0;
        var borderAlpha = _settings.BackgroundOpacity < 8 ? (byte)32 : (byte)55;
        var borderColor = luma > 0.55
            ? Color.FromArgb(borderAlpha, 0, 0, 0)
            : Color.FromArgb(borderAlpha, 255, 255, 255);

        RootCard.Background = bgBrush;
        RootCard.BorderBrush = new SolidColorBrush(borderColor);
        Foreground = textBrush;
        FontSize = Math.Clamp(_settings.FontSize, 11, 28);
        // The accent brush is also stored on the window's Tag.
        Tag = accentBrush;

        NotesTextBox.Foreground = textBrush;
        NotesTextBox.CaretBrush = textBrush;
        NotesTextBox.SelectionBrush = new SolidColorBrush(Color.FromArgb(95, accent.R, accent.G, accent.B));
        NotesTextBox.FontSize = FontSize;

        NewTodoTextBox.Foreground = textBrush;
        NewTodoTextBox.CaretBrush = textBrush;
        // The to-do input uses one size below the main font, but never below 12.
        NewTodoTextBox.FontSize = Math.Max(12, FontSize - 1);
        NewTodoPlaceholder.Foreground = textBrush;
        NewTodoPlaceholder.FontSize = Math.Max(12, FontSize - 1);
        TodoInputBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(65, text.R, text.G, text.B));
        TodoInputBorder.Background = new SolidColorBrush(luma > 0.55
            ? Color.FromArgb(16, 0, 0, 0)
            : Color.FromArgb(24, 255, 255, 255));
        AddTodoButton.Background = accentBrush;

        TodoBadge.Background = accentBrush;
        HeaderDivider.Background = textBrush;
        DragGripPill.Background = textBrush;
        StatusText.Foreground = textBrush;
        ClearCompletedButton.Foreground = textBrush;
        ResizeCornerGlyph.Stroke = textBrush;

        LockButton.Foreground = _settings.IsLocked ? accentBrush : textBrush;
        SettingsButton.Foreground = textBrush;
        HideButton.Foreground = textBrush;

        // Lock visuals, tab styles and toolbar fade are recomputed last because they depend on the
        // settings and brushes applied above.
        ApplyLockVisuals();
        UpdateTabStyles();
        UpdateToolbarOpacity(IsMouseOver);
    }

    private const string LockedIconGeometry = "M18,8 H17 V6 C17,3.24 14.76,1 12,1 C9.24,1 7,3.24 7,6 V8 H6 C4.9,8 4,8.9 4,10 V20 C4,21.1 4.9,22 6,22 H18 C19.1,22 20,21.1 20,20 V10 C20,8.9 19.1,8 18,8 Z M12,17 C10.9,17 10,16.1 10,15 C10,13.9 10.9,13 12,13 C13.1,13 14,13.9 14,15 C14,16.1 13.1,17 12,17 Z M9,8 V6 C9,4.34 10.34,3 12,3 C13.66,3 15,4.34 15,6 V8 H9 Z";
    private const string UnlockedIconGeometry = "M18,8 H17 V6 C17,3.24 14.76,1 12,1 C9.24,1 7,3.24 7,6 H9 C9,4.34 10.34,3 12,3 C13.66,3 15,4.34 15,6 V8 H6 C4.9,8 4,8.9 4,10 V20 C4,21.1 4.9,22 6,22 H18 C19.1,22 20,21.1 20,20 V10 C20,8.9 19.1,8 18,8 Z M12,17 C10.9,17 10,16.1 10,15 C10,13.9 10.9,13 12,13 C13.1,13 14,13.9 14,15 C14,16.1 13.1,17 12,17 Z";

    private void ApplyLockVisuals()
    {
        var locked = _settings.IsLocked;
        // The path data is parsed again on every call and chosen only by IsLocked.
        LockIconPath.Data = System.Windows.Media.Geometry.Parse(locked ? LockedIconGeometry : UnlockedIconGeometry);
        LockButton.ToolTip = locked ? "已锁定位置（点击解锁）" : "锁定位置";

        // 锁定后边缘不再响应拖拽，点击锁定按钮仍然可用
        ResizeHandlesLayer.IsHitTestVisible = !locked;
        ResizeCornerGlyph.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        DragGripPill.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        HeaderBar.Cursor = locked ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll;
    }

    private void UpdateTabStyles()
    {
        // Parses the colours again because it is also called from SwitchTab without
        // ApplyAppearance.
        var text = ParseColorOrDefault(_settings.TextColor, Color.FromRgb(43, 38, 25));
        var accent = ParseColorOrDefault(_settings.AccentColor, Color.FromRgb(217, 155, 0));

        var selectedBg = new SolidColorBrush(Color.FromArgb(46, accent.R, accent.G, accent.B));
        var selectedText = new SolidColorBrush(text);
        var normalText = new SolidColorBrush(Color.FromArgb(140, text.R, text.G, text.B));

        // Only two states exist, so anything other than tab 0 styles the to-do tab as selected.
        var notesSelected = _settings.ActiveTab == 0;
        NotesTabButton.Background = notesSelected ? selectedBg : Brushes.Transparent;
        NotesTabButton.Foreground = notesSelected ? selectedText : normalText;
        NotesTabButton.FontWeight = notesSelected ? FontWeights.SemiBold : FontWeights.Normal;

        TodosTabButton.Background = !notesSelected ? selectedBg : Brushes.Transparent;
        TodosTabButton.Foreground = !notesSelected ? selectedText : normalText;
        TodosTabButton.FontWeight = !notesSelected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void SwitchTab(int tabIndex)
    {
        // Any index other than 1 is stored as 0, e.g. SwitchTab(5) shows the notes tab.
        _settings.ActiveTab = tabIndex == 1 ? 1 : 0;
        NotesPanel.Visibility = _settings.ActiveTab == 0 ? Visibility.Visible : Visibility.Collapsed;
        TodosPanel.Visibility = _settings.ActiveTab == 1 ? Visibility.Visible : Visibility.Collapsed;
        UpdateTabStyles();
        // Counters are refreshed because the clear-completed button and status text depend on
        // which tab is active.
        UpdateTodoCounters();
        if (!_isLoading)
            ScheduleSaveSettings();
    }

    public void ToggleLock()
    {
        // ApplyAppearance is rerun in full because the lock button colour and the lock visuals
        // both depend on IsLocked.
        _settings.IsLocked = !_settings.IsLocked;
        ApplyAppearance();
        ScheduleSaveSettings();
        LockStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void HideToTray()
    {
        // Pending edits are flushed before hiding, and the settings are then written at once
        // rather than via the timer, so the hidden state is on disk before Hide returns.
        FlushAllSaves();
        _settings.IsVisible = false;
        // SaveSettingsNow skips clean settings, so the visibility change marks them dirty.
        _settingsDirty = true;
        SaveSettingsNow();
        Hide();
        VisibilityStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ShowFromTray()
    {
        _settings.IsVisible = true;
        _settingsDirty = true;
        SaveSettingsNow();
        Show();
        // Show alone does not undo a minimized state, so the state is reset, then the desktop
        // binding and layer are reapplied.
        WindowState = WindowState.Normal;
        _desktopHelper.EnsureDesktopBinding();
        _desktopHelper.SendToDesktopLayer();
        VisibilityStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void BringFocusAndFlash()
    {
        // A hidden window is shown first, which also saves IsVisible as true.
        if (!IsVisible)
            ShowFromTray();

        _desktopHelper.EnsureDesktopBinding();

        // Runs opacity from 0.55 back to 1.0 over 260 ms; with the default fill behaviour the card
        // stays at 1.0 afterwards.
        var flash = new DoubleAnimation(0.55, 1.0, TimeSpan.FromMilliseconds(260));
        RootCard.BeginAnimation(OpacityProperty, flash);
    }

    private void UpdateToolbarOpacity(bool isHovered)
    {
        // With AutoFadeToolbar off the toolbar stays fully opaque; with it on it fades to 0.25
        // when the mouse is away.
        var targetToolbar = _settings.AutoFadeToolbar ? (isHovered ? 1.0 : 0.25) : 1.0;
        // A To-only animation starts from the current animated value, so quick mouse enter and
        // leave events blend smoothly.
        var anim = new DoubleAnimation(targetToolbar, TimeSpan.FromMilliseconds(180));
        ToolbarActions.BeginAnimation(OpacityProperty, anim);

        var pill = new DoubleAnimation(isHovered ? 0.35 : 0.12, TimeSpan.FromMilliseconds(180));
        DragGripPill.BeginAnimation(OpacityProperty, pill);
    }

    private void NotesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading)
            return;

        _notesDirty = true;
        StatusText.Text = "编辑中...";
        // Stop then Start restarts the 300 ms interval, so the save happens 300 ms after the last
        // keystroke.
        _notesSaveTimer.Stop();
        _notesSaveTimer.Start();
    }

    private void ScheduleSaveTodos()
    {
        _todosDirty = true;
        StatusText.Text = "正在保存...";
        _todosSaveTimer.Stop();
        _todosSaveTimer.Start();
    }

    public void ScheduleSaveSettings()
    {
        _settingsDirty = true;
        _settingsSaveTimer.Stop();
        _settingsSaveTimer.Start();
    }

    /// <summary>
    /// With forceBackup true the write happens even if nothing changed, and the flag is passed on
    /// to the storage call.
    /// </summary>
    private void SaveNotesNow(bool forceBackup = false)
    {
        if (!_notesDirty && !forceBackup)
            return;

        try
        {
            _storage.SaveNotes(NotesTextBox.Text, forceBackup);
            // The flag is cleared only after the storage call returns; an exception leaves it set
            // and shows a failure status.
            _notesDirty = false;
            StatusText.Text = $"已自动保存 {DateTime.Now:HH:mm:ss}";
        }
        catch
        {
            StatusText.Text = "保存失败，稍后重试";
        }
    }

    private void SaveTodosNow()
    {
        if (!_todosDirty)
            return;

        try
        {
            _storage.SaveTodos(_todos);
            _todosDirty = false;
            StatusText.Text = $"已自动保存 {DateTime.Now:HH:mm:ss}";
        }
        catch
        {
            StatusText.Text = "保存失败，稍后重试";
        }
    }

    private void SaveSettingsNow()
    {
        if (!_settingsDirty)
            return;

        try
        {
            // Any exception is swallowed and _settingsDirty stays true, so the next scheduled or
            // flushed save tries again.
            _storage.SaveSettings(_settings);
            _settingsDirty = false;
        }
        catch
        {
        }
    }

    public void FlushAllSaves(bool forceBackup = false)
    {
        // Timers are stopped first so a tick cannot trigger a second save of the same data right
        // after this flush.
        _notesSaveTimer.Stop();
        _todosSaveTimer.Stop();
        _settingsSaveTimer.Stop();

        SaveNotesNow(forceBackup);
        SaveTodosNow();
        SaveSettingsNow();
    }

    private void NewTodoTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        NewTodoPlaceholder.Visibility = string.IsNullOrEmpty(NewTodoTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NewTodoTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddNewTodoFromInput();
            e.Handled = true;
        }
    }

    private void AddTodoButton_Click(object sender, RoutedEventArgs e)
    {
        AddNewTodoFromInput();
    }

    private void AddNewTodoFromInput()
    {
        // Input is trimmed, so whitespace-only text adds nothing and leaves the box as it is.
        var text = NewTodoTextBox.Text.Trim();
        if (string.IsNullOrEmpty(text))
            return;

        // New items go to the top of the list.
        _todos.Insert(0, new TodoItem { Text = text });
        NewTodoTextBox.Clear();
        UpdateTodoCounters();
        ScheduleSaveTodos();
    }

    private void TodoCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The binding has already changed IsCompleted by the time Click runs, so the counts here
        // include the new state.
        UpdateTodoCounters();
        ScheduleSaveTodos();
    }

    /// <summary>
    /// Fires for edits in any item's text box; the _isLoading guard ignores text filled in during
    /// construction.
    /// </summary>
    private void TodoItemText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading)
            return;

        ScheduleSaveTodos();
    }

    private void DeleteTodoButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is TodoItem item)
        {
            _todos.Remove(item);
            UpdateTodoCounters();
            ScheduleSaveTodos();
        }
    }

    private void ClearCompletedButton_Click(object sender, RoutedEventArgs e)
    {
        // Walking from the end keeps the indices of unvisited items valid as items are removed.
        for (var i = _todos.Count - 1; i >= 0; i--)
        {
            if (_todos[i].IsCompleted)
                _todos.RemoveAt(i);
        }
        UpdateTodoCounters();
        ScheduleSaveTodos();
    }

    private void UpdateTodoCounters()
    {
        // With an empty list remaining and completed are both 0, so the badge and clear button are
        // hidden.
        var remaining = _todos.Count(t => !t.IsCompleted);
        var completed = _todos.Count - remaining;

        if (remaining > 0)
        {
            TodoBadgeText.Text = remaining.ToString();
            TodoBadge.Visibility = Visibility.Visible;
        }
        else
        {
            TodoBadge.Visibility = Visibility.Collapsed;
        }

        ClearCompletedButton.Visibility = (_settings.ActiveTab == 1 && completed > 0) ? Visibility.Visible : Visibility.Collapsed;

        // While a to-do save is pending the status line keeps its saving message instead of the
        // count.
        if (_settings.ActiveTab == 1 && !_todosDirty)
        {
            StatusText.Text = remaining == 0 && _todos.Count > 0
                ? "全部待办已完成"
                : $"待完成 {remaining} 项";
        }
    }

    private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        UpdateToolbarOpacity(true);
    }

    private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        UpdateToolbarOpacity(false);
    }

    private void NotesTabButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchTab(0);
    }

    private void TodosTabButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchTab(1);
    }

    private void LockButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleLock();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HideButton_Click(object sender, RoutedEventArgs e)
    {
        HideToTray();
    }

    private void HeaderBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Dragging is refused while locked; DragMove is only called while the left button is still
        // pressed.
        if (_settings.IsLocked)
            return;

        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Every edge and corner handle goes through BeginEdgeResize, which checks the lock before
    /// handing the edge to the desktop helper.
    /// </summary>
    private void ResizeTop_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.Top);
    private void ResizeBottom_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.Bottom);
    private void ResizeLeft_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.Left);
    private void ResizeRight_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.Right);
    private void ResizeTopLeft_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.TopLeft);
    private void ResizeTopRight_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.TopRight);
    private void ResizeBottomLeft_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.BottomLeft);
    private void ResizeBottomRight_MouseDown(object sender, MouseButtonEventArgs e) => BeginEdgeResize(ResizeEdge.BottomRight);

    private void BeginEdgeResize(ResizeEdge edge)
    {
        if (_settings.IsLocked)
            return;
        _desktopHelper.StartResize(edge);
    }

    private static Color ParseColorOrDefault(string? hex, Color fallback)
    {
        // Null, empty and whitespace strings go straight to the fallback without trying to parse.
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;
        try
        {
            // ColorConverter accepts named colours as well as hex forms; a parse exception, or a
            // result that is not a Color, falls through to the fallback.
            if (ColorConverter.ConvertFromString(hex) is Color c)
                return c;
        }
        catch
        {
        }
        return fallback;
    }
}
