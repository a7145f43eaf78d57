using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Drives the real window on one UI thread, on a fresh registry and agent state.
internal sealed class Window
{
    public readonly RaldeDexManager Form;
    public readonly List<string> Dialogs = new List<string>();
    private readonly System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
    public bool Accept = true;

    static Window()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "syvano-tests-registry"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "syvano-tests-eventlog"));
    }

    // Nothing installed: no service, no tile, no agent state, no settings.
    public static void Reset()
    {
        Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\RaldeDexAgent", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\RaldeDex", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Terminal Server", false);
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex");
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    private Window(RaldeDexManager form)
    {
        Form = form;
        // Closes each dialog the window opens, noting its heading.
        answer.Tick += delegate
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open == Form || !open.Visible || open.Modal == false) continue;
                Dialogs.Add(open.AccessibleName ?? open.Text);
                open.DialogResult = Accept ? DialogResult.OK : DialogResult.Cancel;
            }
        };
        answer.Start();
    }

    // Runs a test's steps on a UI thread against a new window, as Program.Main runs it, and closes it afterwards.
    public static void Run(Func<Window, Task> steps, bool demo = false)
    {
        Exception failure = null;
        Thread thread = new Thread(delegate()
        {
            RaldeDexManager form = new RaldeDexManager(demo);
            Window window = new Window(form);
            form.Shown += async delegate
            {
                try
                {
                    await window.Until(() => window.Snap != null);
                    await steps(window);
                }
                catch (Exception e) { failure = e; }
                window.answer.Dispose();
                window.Set("busy", false);
                form.Close();
            };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(2))) throw new TimeoutException("The window did not finish.");
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    public async Task Until(Func<bool> condition)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Still waiting; details: " + Text("output"));
            await Task.Delay(50);
        }
    }

    public T Get<T>(string name)
    {
        return (T)typeof(RaldeDexManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);
    }

    public void Set(string name, object value)
    {
        typeof(RaldeDexManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
    }

    public string Text(string control)
    {
        return Get<Control>(control).Text;
    }

    public object Call(string method, params object[] args)
    {
        MethodInfo info = typeof(RaldeDexManager).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length);
        return info.Invoke(info.IsStatic ? null : Form, args);
    }

    public static object Static(string method, params object[] args)
    {
        MethodInfo info = typeof(RaldeDexManager).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length);
        try { return info.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public Snapshot Snap { get { return Get<Snapshot>("snap"); } }

    public async Task Page(string title)
    {
        Get<Dictionary<string, NavItem>>("nav")[title].GetType();
        Call("ShowPage", title);
        await Task.Delay(10);
    }

    public IEnumerable<Control> All(Control parent = null)
    {
        foreach (Control child in (parent ?? Get<Control>("pages")).Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    // Clicks the page's button and waits until its task has finished.
    public async Task Click(string button)
    {
        Button target = All().OfType<Button>().FirstOrDefault(b => b.Text == button);
        Assert.True(target != null, "No button " + button + " on " + Get<string>("currentPage"));
        string before = Text("command");
        int count = Dialogs.Count;
        target.PerformClick();
        await Task.Delay(100);
        await Until(() => !Get<bool>("busy") && !Form.UseWaitCursor);
    }

    public bool Shows(string text)
    {
        return All().Any(c => !(c is TextBoxBase) && c.Text.Contains(text));
    }

    public string Details { get { return Text("output"); } }
}
