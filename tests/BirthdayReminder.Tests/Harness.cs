using System.Reflection;
using Xunit.Abstractions;
using Xunit;

// Paths.Root and the Windows Forms state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BirthdayReminder.Tests.RunOrder", "BirthdayReminder.Tests")]

namespace BirthdayReminder.Tests;

/// <summary>A throwaway Paths.Root for one test, restored afterwards.</summary>
public sealed class DataRoot : IDisposable
{
    private readonly string _saved = Paths.Root;
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "birthday-tests-" + Guid.NewGuid().ToString("N"));

    public DataRoot()
    {
        Directory.CreateDirectory(Dir);
        Paths.Root = Dir;
    }

    public void Dispose()
    {
        Paths.Root = _saved;
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>
/// The public-web tests go first: under Mono, the first TLS handshake of a process that has
/// already opened and closed many windows can take about as long as the 30-second HTTP timeout.
/// The self-test goes last: it leaves tray-less main forms whose start-up timers would fire in
/// later tests.
/// </summary>
public sealed class RunOrder : ITestCollectionOrderer
{
    private static readonly string[] Order = [nameof(PublicWebJobs), nameof(RuleTests), nameof(MainFormJobs), nameof(SelfTestRun)];

    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => Array.FindIndex(Order, name => c.DisplayName.EndsWith("." + name, StringComparison.Ordinal)));
}

public static class Harness
{
    /// <summary>The main window shown, after its start-up check has run.</summary>
    public static MainForm OpenMain(ProductFeatures? features = null)
    {
        var main = new MainForm(false, features: features ?? ProductFeatures.CoreOnly);
        main.Show();
        Assert.True(PumpUntil(() => Field<bool>(main, "_started")));
        return main;
    }

    /// <summary>
    /// Awaits work away from the Windows Forms context that earlier forms left on the test
    /// thread, which nothing pumps while a test blocks.
    /// </summary>
    public static T OffUiThread<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    public static string Log() => File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : "";

    public static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    public static IEnumerable<Control> Tree(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Tree(child)));

    public static T Find<T>(Control root, string nameOrText) where T : Control
        => Tree(root).OfType<T>().First(c => c.Name == nameOrText || c.Text.Replace("&", "") == nameOrText);

    /// <summary>Runs open, which shows modal windows; each step gets the next new one to answer.</summary>
    public static void Modal(Action open, params Action<Form>[] steps)
    {
        var handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        int next = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !handled.Contains(f));
            if (form is null || next >= steps.Length) return;
            handled.Add(form);
            // Posted, not run in the tick, so a step that opens a nested modal window leaves
            // this timer free to answer it.
            var step = steps[next++];
            form.BeginInvoke(new Action(() => step(form)));
        };
        timer.Start();
        try { open(); }
        finally { timer.Dispose(); }
        Assert.Equal(steps.Length, next);
    }

    /// <summary>Clicks the button with that text on a modal window.</summary>
    public static Action<Form> Click(string text) => form => Find<Button>(form, text).PerformClick();

    /// <summary>Lets queued window messages and timers run until the condition holds.</summary>
    public static bool PumpUntil(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return condition();
    }
}
