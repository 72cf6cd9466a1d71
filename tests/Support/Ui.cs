using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Agenda.Tests;

/// <summary>
/// Runs window tests on one STA thread and closes the message boxes they open, keeping their texts.
/// </summary>
internal static class Ui
{
    static readonly BlockingCollection<Action> Queue = new();
    static readonly Thread Worker = StartWorker();

    static Thread StartWorker()
    {
        var thread = new Thread(() => { foreach (var action in Queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>Runs body on the window thread and rethrows what it throws.</summary>
    public static void Run(Action body)
    {
        _ = Worker;
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("window test did not end");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Texts of the message boxes closed so far.</summary>
    public static readonly List<string> Messages = new();

    /// <summary>Answer given to the next message boxes.</summary>
    public static DialogResult Answer = DialogResult.OK;

    static System.Windows.Forms.Timer closer;

    /// <summary>From now on, closes each message box as soon as it opens.</summary>
    public static void CloseMessageBoxes()
    {
        if (closer != null) return;
        closer = new System.Windows.Forms.Timer { Interval = 30 };
        closer.Tick += (_, _) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form.GetType().Name != "MessageBoxForm" || !form.Visible) continue;
                var text = form.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(form)).FirstOrDefault(t => t != null && t != form.Text);
                Messages.Add(text ?? form.Text);
                form.DialogResult = Answer;
                form.Close();
            }
        };
        closer.Start();
    }

    /// <summary>Pumps window messages until done() holds.</summary>
    public static void WaitFor(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > until) throw new TimeoutException("condition not reached");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Finds a control of type T whose text is text under root.</summary>
    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
