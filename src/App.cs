/*
 * Runs the note app as a single instance with a tray icon. The first process owns a named mutex
 * and a named wake event. A later launch signals that event and shuts down, and a background
 * thread in the first process reacts by showing the main window on the UI thread. Startup loads
 * settings through the storage service and builds the main window and the tray menu, whose labels
 * and checks are refreshed from window and settings state. Crash handlers, session end and exit
 * all flush pending saves, and OnExit tears down the listener, tray icon and mutex.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using DeskNote.Models;
using DeskNote.Services;
using DeskNote.Windows;

namespace DeskNote
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Both names are shared by every launch, so they must stay identical for the second
        /// process to detect the first and wake it.
        /// </summary>
        private const string MutexName = "DeskNote_SingleInstance_Mutex_v1";
        private const string WakeEventName = "DeskNote_SingleInstance_WakeEvent_v1";

        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _wakeEvent;
        /// <summary>
        /// Cancelling this source ends the listener loop, because its token's WaitHandle is the
        /// second handle the thread waits on.
        /// </summary>
        private CancellationTokenSource? _wakeCts;

        private StorageService? _storage;
        private AppSettings? _settings;
        private MainWindow? _mainWindow;
        private SettingsWindow? _settingsWindow;
        private NotifyIcon? _trayIcon;
        private System.Drawing.Icon? _trayIconGraphic;
        private ToolStripMenuItem? _toggleVisibleItem;
        private ToolStripMenuItem? _toggleLockItem;
        private ToolStripMenuItem? _autoStartItem;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Saving comes before logging. Any failure in either is swallowed so the handler
            // cannot throw again, and the message claims a save only when the flush returned.
            // Handled = true keeps the app running.
            DispatcherUnhandledException += (_, args) =>
            {
                var saved = false;
                try
                {
                    _mainWindow?.FlushAllSaves(forceBackup: true);
                    saved = true;
                    _storage?.LogCrash(args.Exception);
                }
                catch { }

                var savedText = saved ? "已自动保存您的便签内容。" : "自动保存失败，请尽快手动备份便签内容。";
                System.Windows.MessageBox.Show($"发生异常，{savedText}\n\n详情：{args.Exception.Message}",
                    "cyveno", MessageBoxButton.OK, MessageBoxImage.Warning);
                args.Handled = true;
            };

            // This handler also sees exceptions from non-UI threads, but it cannot mark them
            // handled; it only tries a last save with backup and a crash log.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                try
                {
                    _mainWindow?.FlushAllSaves(forceBackup: true);
                    if (args.ExceptionObject is Exception ex)
                        _storage?.LogCrash(ex);
                }
                catch { }
            };

            // With initiallyOwned true, the first process creates and owns the mutex; createdNew
            // is false when another process already holds the name.
            _singleInstanceMutex = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew)
            {
                try
                {
                    // OpenExisting throws if the first instance has not created the event yet,
                    // because it does so only after taking the mutex; that failure is swallowed
                    // and this process still exits.
                    using var existing = EventWaitHandle.OpenExisting(WakeEventName);
                    existing.Set();
                }
                catch { }
                Shutdown();
                return;
            }

            // The listener starts before storage loads, so a second launch during startup still
            // finds the event; the queued ShowFromTray call tolerates a null _mainWindow.
            StartSingleInstanceListener();

            _storage = new StorageService();
            _settings = _storage.LoadSettings();

            _mainWindow = new MainWindow(_storage, _settings);
            _mainWindow.SettingsRequested += (_, _) => OpenSettingsWindow();
            _mainWindow.LockStateChanged += (_, _) => SyncTrayMenuState();
            _mainWindow.VisibilityStateChanged += (_, _) => SyncTrayMenuState();

            InitializeTrayIcon();

            // Both branches call Show, so HideToTray only ever acts on a window that has already
            // been shown.
            if (_settings.IsVisible)
                _mainWindow.Show();
            else
            {
                _mainWindow.Show();
                _mainWindow.HideToTray();
            }

            // Synced after visibility is settled, so the first menu label matches the window.
            SyncTrayMenuState();
        }

        private void StartSingleInstanceListener()
        {
            // AutoReset lets each Set release exactly one wait, so each later launch produces one
            // ShowFromTray call.
            _wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, WakeEventName);
            _wakeCts = new CancellationTokenSource();
            var token = _wakeCts.Token;

            var listenerThread = new Thread(() =>
            {
                // Index 0 is the wake event and index 1 the cancellation handle; any result other
                // than 0 leaves the loop.
                var handles = new WaitHandle[] { _wakeEvent, token.WaitHandle };
                while (!token.IsCancellationRequested)
                {
                    var idx = WaitHandle.WaitAny(handles);
                    if (idx != 0)
                        break;

                    // The window is touched only on the UI thread, and BeginInvoke queues that
                    // work without blocking this thread's next wait.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _mainWindow?.ShowFromTray();
                    }));
                }
            })
            {
                // A background thread does not keep the process alive after Shutdown.
                IsBackground = true,
                Name = "DeskNoteWakeListener"
            };
            listenerThread.Start();
        }

        private void InitializeTrayIcon()
        {
            // The generated icon is kept in its own field and disposed separately in OnExit.
            _trayIconGraphic = IconGenerator.CreateTrayIcon(32);
            var menu = new ContextMenuStrip
            {
                ShowImageMargin = true
            };

            _toggleVisibleItem = new ToolStripMenuItem("隐藏便签");
            _toggleVisibleItem.Click += (_, _) => ToggleVisibility();

            // With CheckOnClick off, the check mark changes only through SyncTrayMenuState, never
            // by the click alone.
            _toggleLockItem = new ToolStripMenuItem("锁定位置") { CheckOnClick = false };
            _toggleLockItem.Click += (_, _) =>
            {
                _mainWindow!.ToggleLock();
                SyncTrayMenuState();
            };

            var appearanceItem = new ToolStripMenuItem("外观设置（透明度/颜色/字号）");
            appearanceItem.Click += (_, _) => OpenSettingsWindow();

            var resetPosItem = new ToolStripMenuItem("重置窗口位置");
            resetPosItem.Click += (_, _) => _mainWindow!.ResetPositionToDefault();

            _autoStartItem = new ToolStripMenuItem("开机自启动") { CheckOnClick = false };
            _autoStartItem.Click += (_, _) => ToggleAutoStart();

            var openFolderItem = new ToolStripMenuItem("打开数据目录");
            openFolderItem.Click += (_, _) => _storage!.OpenDataDirectory();

            var exitItem = new ToolStripMenuItem("退出");
            exitItem.Click += (_, _) => ExitApplication();

            menu.Items.Add(_toggleVisibleItem);
            menu.Items.Add(_toggleLockItem);
            menu.Items.Add(appearanceItem);
            menu.Items.Add(resetPosItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_autoStartItem);
            menu.Items.Add(openFolderItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            // Every opening re-reads state, including AutoStartService.IsEnabled, so the menu
            // reflects current values.
            menu.Opening += (_, _) => SyncTrayMenuState();

            _trayIcon = new NotifyIcon
            {
                Icon = _trayIconGraphic,
                Text = "cyveno - 极简透明桌面便签",
                ContextMenuStrip = menu,
                Visible = true
            };

            _trayIcon.MouseClick += (_, args) =>
            {
                // Left click never hides the window: a visible window is focused and flashed, and
                // a hidden one is restored.
                if (args.Button == MouseButtons.Left)
                {
                    if (_mainWindow!.IsVisible)
                        _mainWindow.BringFocusAndFlash();
                    else
                        _mainWindow.ShowFromTray();
                    SyncTrayMenuState();
                }
            };
        }

        /// <summary>
        /// Each item is null-checked because the MainWindow events subscribed in OnStartup can fire
        /// before InitializeTrayIcon creates the items.
        /// </summary>
        private void SyncTrayMenuState()
        {
            if (_toggleVisibleItem is not null)
                _toggleVisibleItem.Text = _mainWindow!.IsVisible ? "隐藏便签" : "显示便签";
            if (_toggleLockItem is not null)
            {
                // Lock state is read from the shared _settings instance that was also passed to
                // MainWindow.
                _toggleLockItem.Checked = _settings!.IsLocked;
                _toggleLockItem.Text = _settings.IsLocked ? "解锁位置" : "锁定位置";
            }
            if (_autoStartItem is not null)
                _autoStartItem.Checked = AutoStartService.IsEnabled();
        }

        private void ToggleVisibility()
        {
            if (_mainWindow!.IsVisible)
                _mainWindow.HideToTray();
            else
                _mainWindow.ShowFromTray();
            SyncTrayMenuState();
        }

        private void ToggleAutoStart()
        {
            try
            {
                // The current state is read and its inverse is written; if either call throws, a
                // warning is shown and the menu stays as it was until its next opening.
                AutoStartService.SetEnabled(!AutoStartService.IsEnabled());
                SyncTrayMenuState();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"设置开机自启动失败：{ex.Message}", "cyveno",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenSettingsWindow()
        {
            try
            {
                // Pending edits are flushed before any settings window is shown or activated.
                _mainWindow?.FlushAllSaves(forceBackup: false);

                // Only one settings window exists at a time: a loaded one is reactivated, and the
                // Closed handler clears the field so the next call builds a fresh one.
                if (_settingsWindow is not null && _settingsWindow.IsLoaded)
                {
                    _settingsWindow.Activate();
                    return;
                }

                // The window receives the same _settings object, and SettingsChanged reapplies the
                // appearance and schedules a save of that shared object.
                _settingsWindow = new SettingsWindow(_settings!, _storage!);
                _settingsWindow.SettingsChanged += (_, _) =>
                {
                    _mainWindow?.ApplyAppearance();
                    _mainWindow?.ScheduleSaveSettings();
                    SyncTrayMenuState();
                };
                _settingsWindow.Closed += (_, _) => { _settingsWindow = null; };
                _settingsWindow.Show();
                _settingsWindow.Activate();
            }
            catch (Exception ex)
            {
                // The failure path mirrors the crash handlers: it saves with a backup, logs the
                // exception, then warns.
                _mainWindow?.FlushAllSaves(true);
                _storage?.LogCrash(ex);
                System.Windows.MessageBox.Show($"打开设置窗口失败：{ex.Message}", "cyveno", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExitApplication()
        {
            _settingsWindow?.Close();
            // PrepareForExit runs before Close, and Shutdown comes last, so OnExit still performs
            // the final flush and cleanup.
            _mainWindow!.PrepareForExit();
            _mainWindow.Close();
            Shutdown();
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // Saving with a backup happens before the base call raises SessionEnding for other
            // handlers.
            _mainWindow?.FlushAllSaves(true);
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _mainWindow?.FlushAllSaves(true);

            // Cancelling signals the token's handle, so WaitAny returns index 1 and the listener
            // loop ends.
            _wakeCts?.Cancel();
            _wakeEvent?.Dispose();
            _wakeCts?.Dispose();

            if (_trayIcon is not null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            _trayIconGraphic?.Dispose();

            // ReleaseMutex throws when this thread does not own the mutex, as happens after the
            // second-instance Shutdown path, where OnExit still runs; that error is ignored, and
            // Dispose follows.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();

            base.OnExit(e);
        }
    }
}
