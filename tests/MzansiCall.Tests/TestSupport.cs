using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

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

    /// <summary>
    /// A silent 8 kHz mono WAV of the given length, as a ringtone.
    /// </summary>
    protected string SilentWav(double seconds)
    {
        var path = Path.Combine(AppData, "ring.wav");
        var bytes = (int)(8000 * seconds) * 2;
        using var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(8000, 16, 1));
        writer.Write(new byte[bytes], 0, bytes);
        return path;
    }
}

public static class Ui
{
    private static readonly BlockingCollection<Action> Tests = new();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var test in Tests.GetConsumingEnumerable()) test(); }) { IsBackground = true, Name = "UI tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs a test that builds controls on the one thread that owns the Windows Forms
    /// synchronization context: Mono posts every await's continuation to the thread that built
    /// the first control.
    /// </summary>
    public static void Run(Action test)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Tests.Add(() =>
        {
            try { test(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>
    /// Runs the UI thread's messages until the condition holds, as the program's message loop would.
    /// </summary>
    public static void Pump(Func<bool> done, int seconds = 15)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !done(); Thread.Sleep(20))
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException();
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Waits for a task whose continuations come back to this (the UI) thread.
    /// </summary>
    public static void Wait(Task task)
    {
        Pump(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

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
