using System.Diagnostics;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelvoRio.Tests;

/// <summary>Runs a form in its own message loop, as the programs do, and answers its message boxes.</summary>
static class Ui
{
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

    /// <summary>
    /// Shows the form, calls act once it is shown, closes every message box it opens (returning
    /// their texts) and closes the form once done() holds; gives up after 30 seconds.
    /// </summary>
    public static List<string> Run(Form form, Func<bool> done, Action? act = null)
    {
        var messages = new List<string>();
        var clock = Stopwatch.StartNew();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var boxes = Application.OpenForms.Cast<Form>().Where(f => f != form).ToList();
            foreach (var box in boxes)
            {
                messages.Add(string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box))));
                box.Close();
            }
            // The form is closed only once its boxes' own loops have ended.
            if (boxes.Count == 0 && (done() || clock.Elapsed > TimeSpan.FromSeconds(30))) form.Close();
        };
        form.Shown += (_, _) => { timer.Start(); act?.Invoke(); };
        Application.Run(form);
        return messages;
    }

    public static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }
}
