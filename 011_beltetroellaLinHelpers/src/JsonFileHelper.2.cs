/*
 * Reads and writes JSON files in a given directory, creating the directory and an empty file first
 * through FileCheck. ReadJson gets the text from ReadJsonAsString and hands it to ResponseParser;
 * failures come back as default or null, not as exceptions.
 */
using System.IO;
using System.Text.Json; // Обязательно добавить для сериализации

namespace beltetro.ellaLin.Helpers;

public static class JsonFileHelper
{
    /// <summary>
    /// Чтение данных из json
    /// </summary>
    public static T? ReadJson<T>(string directoryPath, string fileName)
    {
        try
        {
            var response = ReadJsonAsString(directoryPath, fileName);
            // A file that FileCheck just created is empty, so the parser gets "" and returns
            // default rather than throwing.
            return response != null ? ResponseParser.Deserialize<T>(response) : default;
        }
        catch
        {
            return default;
        }
    }

    public static string? ReadJsonAsString(string directoryPath, string fileName)
    {
        try
        {
            // A missing file is created empty, so the result is "" rather than null; null comes
            // only from an I/O error.
            return File.ReadAllText(FileCheck(directoryPath, fileName));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Запись данных в json
    /// </summary>
    public static void WriteJson<T>(T model, string directoryPath, string fileName)
    {
        try
        {
            var path = FileCheck(directoryPath, fileName);
            string json = string.Empty;

            if (model is not string)
                json = JsonSerializer.Serialize(model);

            File.WriteAllText(path: path, contents: json);
        }
        catch (Exception)
        {
            // Ошибка
        }
    }

    public static string FileCheck(string directoryPath, string filename)
    {
        // Проверяем существет ли папка
        if (!Directory.Exists(directoryPath)) Directory.CreateDirectory(directoryPath);

        // Проверяем существет ли файл
        string filePath = Path.Combine(directoryPath, filename);
        // File.Create returns an open stream; closing it right away frees the file for the read or
        // write that follows.
        if (!File.Exists(filePath)) File.Create(filePath).Close();

        return filePath;
    }
}
