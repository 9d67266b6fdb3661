using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using DeskNote.Models;
using DeskNote.Services;
using Xunit;

namespace DeskNote.Tests;

public sealed class StorageServiceTests : IDisposable
{
    /// <summary>
    /// The "N" Guid makes the folder name unique per test and per run, so tests never share files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "DeskNoteTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The delete is recursive because tests leave files, and in one case a directory, inside the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Notes_are_kept_and_a_forced_save_keeps_a_backup()
    {
        var storage = new StorageService(_folder);

        storage.SaveNotes("第一行\n第二行", forceBackup: false);
        Assert.Equal("第一行\n第二行", new StorageService(_folder).LoadNotes());
        // A plain save must not create the backup file.
        Assert.False(File.Exists(Path.Combine(_folder, "notes.backup.txt")));

        storage.SaveNotes("退出前", forceBackup: true);
        // The backup holds the text of the forced save, not the earlier text.
        Assert.Equal("退出前", File.ReadAllText(Path.Combine(_folder, "notes.backup.txt")));
    }

    [Fact]
    public void Todos_keep_text_completion_and_order()
    {
        var todos = new ObservableCollection<TodoItem>
        {
            new() { Text = "买牛奶" },
            new() { Text = "写周报", IsCompleted = true },
            new() { Text = "回电话" }
        };
        new StorageService(_folder).SaveTodos(todos);

        var loaded = new StorageService(_folder).LoadTodos();

        Assert.Equal(new[] { "买牛奶", "写周报", "回电话" }, loaded.Select(t => t.Text));
        Assert.Equal(new[] { false, true, false }, loaded.Select(t => t.IsCompleted));
    }

    [Fact]
    public void Settings_are_kept_with_an_unset_position()
    {
        var storage = new StorageService(_folder);
        var settings = new AppSettings { IsLocked = true, Width = 500, BackgroundColor = "#336699", BackgroundOpacity = 40, ActiveTab = 1 };

        storage.SaveSettings(settings);
        var loaded = new StorageService(_folder).LoadSettings();

        // Left and Top were never assigned, so NaN must survive the round trip to mean no saved
        // position.
        Assert.True(double.IsNaN(loaded.Left) && double.IsNaN(loaded.Top));
        Assert.True(loaded.IsLocked);
        Assert.Equal(500, loaded.Width);
        // Height was not set, so 440 is the value carried by default.
        Assert.Equal(440, loaded.Height);
        Assert.Equal("#336699", loaded.BackgroundColor);
        Assert.Equal(40, loaded.BackgroundOpacity);
        Assert.Equal(1, loaded.ActiveTab);
    }

    [Fact]
    public void Missing_or_unreadable_files_load_as_the_defaults()
    {
        var storage = new StorageService(_folder);
        AssertDefaults(storage);

        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ not json");
        File.WriteAllText(Path.Combine(_folder, "todos.json"), "[{\"Text\":");
        // A folder where the notes file should be can't be read as a file.
        Directory.CreateDirectory(Path.Combine(_folder, "notes.txt"));
        // The same instance is asked again, so each load must read the files afresh and treat bad
        // content as missing.
        AssertDefaults(storage);
    }

    [Fact]
    public void Crashes_are_appended_to_the_log()
    {
        var storage = new StorageService(_folder);

        storage.LogCrash(new InvalidOperationException("第一次"));
        storage.LogCrash(new InvalidOperationException("第二次"));

        var log = File.ReadAllText(Path.Combine(_folder, "crash.log"));
        // The first message comes before the second, so the second crash was appended instead of
        // replacing the first.
        Assert.True(log.IndexOf("第一次", StringComparison.Ordinal) < log.IndexOf("第二次", StringComparison.Ordinal));
        Assert.Contains(nameof(InvalidOperationException), log);
    }

    private static void AssertDefaults(StorageService storage)
    {
        var settings = storage.LoadSettings();
        Assert.True(settings.IsVisible);
        Assert.True(double.IsNaN(settings.Left));
        Assert.Equal("#FFF8C5", settings.BackgroundColor);
        Assert.Equal(0, settings.ActiveTab);
        Assert.Empty(storage.LoadTodos());
        Assert.Equal(string.Empty, storage.LoadNotes());
    }
}
