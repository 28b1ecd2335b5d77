/*
 * Appends timestamped lines to a startup log under the user's application-data folder, creating
 * the folder whenever the path is read. Any write failure is swallowed, so a logging error never
 * reaches the caller.
 */
namespace MzansiCall.Services;

public static class StartupLogger
{
    public static string LogFilePath
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SolviRia",
                "MzansiCall",
                "Logs");

            Directory.CreateDirectory(root);
            return Path.Combine(root, "startup.log");
        }
    }

    public static void Write(string message)
    {
        try
        {
            File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    public static void WriteException(string stage, Exception ex)
    {
        // Writes the exception type and message, with the stack trace on the following lines.
        Write($"{stage}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
    }
}
