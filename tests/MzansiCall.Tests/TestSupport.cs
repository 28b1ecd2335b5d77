using System.Reflection;

// Storage tests point the roaming AppData folder at a temporary folder of their own, and the SIP
// tests share ports and processes, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MzansiCall.Tests;

/// <summary>
/// Gives each test a fresh, empty roaming AppData folder ($XDG_CONFIG_HOME under Mono).
/// </summary>
public abstract class StorageTest
{
    protected StorageTest()
    {
        AppData = Path.Combine(Path.GetTempPath(), "mzansicall-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    protected string AppData { get; }
}

public static class Ui
{
    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Runs a click handler the way its button would.
    /// </summary>
    public static void Click(object owner, string handler)
    {
        var result = owner.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(owner, new object?[] { owner, EventArgs.Empty });
        if (result is Task task) task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Answers the next modal dialog (a MessageBox confirmation) with the given result.
    /// </summary>
    public static void AnswerNextDialog(DialogResult answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
            if (dialog is null) return;
            timer.Dispose();
            dialog.DialogResult = answer;
        };
        timer.Start();
    }
}
