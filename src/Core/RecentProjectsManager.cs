/*
 * Keeps at most ten project paths, newest first, in recent.json under the user's application-data
 * folder. GetAll reads the list and drops paths whose files no longer exist. Add builds on GetAll,
 * moves the path to the front and writes the list back. Read and write errors never throw: reading
 * then yields an empty list and saving is skipped.
 */
using System.Text.Json;

namespace BuildingSketcher2.Core;

/// <summary>最近開いたファイルの履歴を管理する。</summary>
public static class RecentProjectsManager
{
	static readonly string _settingsDir =
		Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"BuildingSketcher2");

	static readonly string _filePath = Path.Combine(_settingsDir, "recent.json");
	const int MaxRecent = 10;

	public static List<string> GetAll()
	{
		try
		{
			if (!File.Exists(_filePath)) return new List<string>();
			var json = File.ReadAllText(_filePath);
			// A JSON null yields an empty list; filtering on File.Exists prunes stale entries on
			// every read, including the one inside Add.
			return (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
				.Where(File.Exists).ToList();
		}
		catch
		{
			return new List<string>();
		}
	}

	public static void Add(string path)
	{
		var list = GetAll();
		// Removes an earlier identical string so that re-adding moves the path to the front; paths
		// that differ only in case or form count as distinct entries.
		list.Remove(path);
		list.Insert(0, path);
		// For example, an eleventh entry trims the list back to ten, dropping the oldest.
		if (list.Count > MaxRecent) list = list.Take(MaxRecent).ToList();
		Save(list);
	}

	static void Save(List<string> paths)
	{
		try
		{
			Directory.CreateDirectory(_settingsDir);
			var json = JsonSerializer.Serialize(paths, new JsonSerializerOptions { WriteIndented = true });
			File.WriteAllText(_filePath, json);
		}
		catch { /* ignore */ }
	}
}
