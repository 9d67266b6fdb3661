using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DeskNote.Models;

namespace DeskNote.Services;

/// <summary>
/// Keeps the notes, todos, settings and crash log as plain files in one data folder.
/// </summary>
public class StorageService
{
    // Left and Top are NaN until the window has a stored position, and plain JSON has no NaN.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private readonly string _dataDirectory;

    public StorageService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskNote"))
    {
    }

    public StorageService(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        Directory.CreateDirectory(_dataDirectory);
    }

    private string SettingsPath => Path.Combine(_dataDirectory, "settings.json");
    private string NotesPath => Path.Combine(_dataDirectory, "notes.txt");
    private string NotesBackupPath => Path.Combine(_dataDirectory, "notes.backup.txt");
    private string TodosPath => Path.Combine(_dataDirectory, "todos.json");
    private string CrashLogPath => Path.Combine(_dataDirectory, "crash.log");

    public AppSettings LoadSettings() =>
        ReadOrNull(SettingsPath, json => JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)) ?? new AppSettings();

    public void SaveSettings(AppSettings settings) =>
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));

    public string LoadNotes() => ReadOrNull(NotesPath, text => text) ?? string.Empty;

    public void SaveNotes(string text, bool forceBackup)
    {
        File.WriteAllText(NotesPath, text);
        // Exit, crash and log-off force the save, so a copy from those moments stays beside the
        // notes should the main file be lost later.
        if (forceBackup)
            File.WriteAllText(NotesBackupPath, text);
    }

    public List<TodoItem> LoadTodos() =>
        ReadOrNull(TodosPath, json => JsonSerializer.Deserialize<List<TodoItem>>(json, JsonOptions)) ?? new List<TodoItem>();

    public void SaveTodos(IEnumerable<TodoItem> todos) =>
        File.WriteAllText(TodosPath, JsonSerializer.Serialize(todos, JsonOptions));

    public void LogCrash(Exception exception) =>
        File.AppendAllText(CrashLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception}{Environment.NewLine}{Environment.NewLine}");

    public void OpenDataDirectory() => Process.Start("explorer.exe", $"\"{_dataDirectory}\"");

    private static T? ReadOrNull<T>(string path, Func<string, T?> parse) where T : class
    {
        // A missing or unreadable file gives null and the caller's default, as on the first start,
        // so start-up never fails on a damaged file.
        try
        {
            return parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
