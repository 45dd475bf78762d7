using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Acts on dialogs as a user would while their modal loop runs on the test's thread;
/// after 20 seconds it closes every open form. Dispose rethrows what went wrong.</summary>
sealed class Ui : IDisposable
{
    readonly List<Timer> timers = new();
    readonly DateTime deadline = DateTime.Now.AddSeconds(20);
    Exception error;

    public void When<T>(Action<T> act, Func<T, bool> match = null) where T : Form
    {
        Timer timer = new() { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            List<Form> open = Application.OpenForms.Cast<Form>().ToList();
            T form = open.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
            if (form == null)
            {
                if (DateTime.Now < deadline) return;
                error ??= new TimeoutException("No " + typeof(T).Name + " appeared.");
                open.ForEach(f => f.Close());
            }
            timer.Stop();
            try { if (form != null) act(form); }
            catch (Exception ex) { error ??= ex; form.Close(); }
        };
        timers.Add(timer);
        timer.Start();
    }

    public void Dispose()
    {
        timers.ForEach(t => t.Dispose());
        if (error != null) throw new Exception("Dialog failed", error);
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static void Click(Form form, string text) => All(form).OfType<Button>().Single(b => b.Text == text).PerformClick();
}

/// <summary>Sets the billing stand-in to paid for one test; this code lies among the tests alone.</summary>
sealed class Paid : IDisposable
{
    static readonly FieldInfo Receipt = typeof(ELVENEX.DoorFraming.Licence).Assembly
        .GetType("Licensing.SubscriptionStore").GetField("receipt", BindingFlags.NonPublic | BindingFlags.Static);

    public Paid() => Receipt.SetValue(null, "test receipt");
    public void Dispose() => Receipt.SetValue(null, null);
}

static class Model
{
    public static string Sample => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample.json");

    public static UIApplication Open(out UIControlledApplication controlled, string path = null) => Host.Open(path ?? Sample, out controlled);

    public static Document Open(string path = null) => Open(out _, path).ActiveUIDocument.Document;

    /// <summary>A copy of the sample model, or of another model or family file, with its text changed.</summary>
    public static string Edited(string from, string to, string source = null)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(path, File.ReadAllText(source ?? Sample).Replace(from, to));
        return path;
    }

    public static List<FamilyInstance> Frames(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.Host is Wall && f.Symbol.FamilyName == "S161").ToList();

    /// <summary>Runs a registered command and returns what it showed in task dialogs.</summary>
    public static string Run(UIApplication ui, UIControlledApplication controlled, string command, out Result result)
    {
        TextWriter console = Console.Out;
        StringWriter shown = new();
        Console.SetOut(shown);
        try { result = Host.RunCommand(ui, controlled, command, out _); }
        finally { Console.SetOut(console); }
        return shown.ToString();
    }
}
