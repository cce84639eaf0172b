/*
 * Reads and writes JSON files in a given directory without letting I/O or parse failures reach
 * callers. Reads and writes both go through FileCheck, which creates the directory and an empty
 * file when they are missing. Reading a file that did not exist therefore leaves an empty file
 * behind. Failed reads return default or null; failed writes only print the message to debug
 * output.
 */
namespace beltetro.ellaLin.Helpers;

using System.Diagnostics;
using System.IO;
using System.Text.Json;

public static class JsonFileHelper
{
    public static T? ReadJson<T>(string directoryPath, string fileName)
    {
        try
        {
            var json = ReadJsonAsString(directoryPath, fileName);
            // A freshly created empty file gives "", which ResponseParser.Deserialize cannot
            // parse, so it returns default.
            return json != null ? ResponseParser.Deserialize<T>(json) : default;
        }
        catch
        {
            return default(T);
        }
    }

    public static string? ReadJsonAsString(string directoryPath, string fileName)
    {
        try
        {
            return File.ReadAllText(FileCheck(directoryPath, fileName));
        }
        catch
        {
            return null;
        }
    }

    public static void WriteJson<T>(T model, string directoryPath, string fileName)
    {
        try
        {
            var filePath = FileCheck(directoryPath, fileName);

            var json = string.Empty;

            if (model is not string)
            {
                json = JsonSerializer.Serialize(model);
            }

            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

    public static string FileCheck(string directoryPath, string filename)
    {
        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);

        string filePath = Path.Combine(directoryPath, filename);
        if (!File.Exists(filePath))
        {
            // The using block disposes the new stream immediately, so no handle is held open when
            // the caller's ReadAllText or WriteAllText opens the file.
            using (File.Create(filePath)) { }
        }

        return filePath;
    }

}
