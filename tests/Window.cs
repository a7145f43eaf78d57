/*
 * Test harness that runs the manager window on one shared STA thread and drives it through
 * reflection. Run queues a job on that thread that builds the form, waits for its first snapshot,
 * runs the test's steps and then closes the form. While the form is open, a timer answers its
 * modal dialogs. Static helpers reset the registry and data folder, run the agent executable and
 * edit the agent's state file. The static constructor sets the Mono variables before any member of
 * this class runs.
 */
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
    /// <summary>
    /// The form under test, created on the UI thread inside Run.
    /// </summary>
    public readonly RaldeDexManager Form;
    /// <summary>
    /// Headings of answered dialogs, in the order they were answered.
    /// </summary>
    public readonly List<string> Dialogs = new List<string>();
    /// <summary>
    /// Kept in step with Dialogs; an entry is null when a dialog has no AccessibleDescription.
    /// </summary>
    public readonly List<string> Messages = new List<string>();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so its handler can touch open forms directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };

    static Window()
    {
        // Points Mono's registry and event log at temporary folders, so the tests don't use the
        // machine's own.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "syvano-tests-registry"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "syvano-tests-eventlog"));
    }

    // Nothing installed: no service, no tile, no agent state, no settings.
    public static void Reset()
    {
        // The false argument means a missing key raises no exception, so Reset also works on an
        // already clean state.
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
        // Accepts each dialog the window opens, noting its heading and its message.
        answer.Tick += delegate
        {
            // The list is copied first because closing a dialog changes Application.OpenForms
            // during the loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                // Only visible modal windows are answered, which leaves out the main form and any
                // non-modal window.
                if (open == Form || !open.Visible || open.Modal == false) continue;
                Dialogs.Add(open.AccessibleName ?? open.Text);
                Messages.Add(open.AccessibleDescription);
                // Setting DialogResult on a modal form ends its ShowDialog call, which then
                // returns OK.
                open.DialogResult = DialogResult.OK;
            }
        };
        answer.Start();
    }

    // One UI thread runs every test's window in turn, as Program.Main runs it.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> jobs = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        // GetConsumingEnumerable blocks until a job arrives; the queue is never completed, so the
        // loop never ends.
        Thread thread = new Thread(delegate() { foreach (Action job in queue.GetConsumingEnumerable()) job(); });
        // As a background thread, it doesn't keep the test process alive.
        thread.IsBackground = true;
        // WinForms needs a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    // Runs a test's steps against a new window and closes it afterwards.
    public static void Run(Func<Window, Task> steps, bool demo = false)
    {
        // Written on the UI thread and read here only after done is signalled.
        Exception failure = null;
        ManualResetEvent done = new ManualResetEvent(false);
        jobs.Add(delegate()
        {
            RaldeDexManager form = new RaldeDexManager(demo);
            Window window = new Window(form);
            // The steps start once the form is shown, so the message loop is running and each
            // await resumes on the UI thread.
            form.Shown += async delegate
            {
                // Any failure is caught, so the cleanup and Close below still run.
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
            // Blocks this job until the form closes; only then is the form disposed and the caller
            // released.
            Application.Run(form);
            form.Dispose();
            done.Set();
        });
        // If this times out, the UI thread may still be busy, and later tests queue behind it.
        if (!done.WaitOne(TimeSpan.FromMinutes(2))) throw new TimeoutException("The window did not finish.");
        // The original exception is kept as InnerException, with its stack trace.
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    public async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for up to 60 seconds; the timeout message carries the output control's
        // text.
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Still waiting; details: " + Text("output"));
            await Task.Delay(50);
        }
    }

    public T Get<T>(string name)
    {
        // The Static flag lets static fields be read as well; GetValue ignores the target for
        // those.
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
        return Invoke(Form, method, args);
    }

    public static object Static(string method, params object[] args)
    {
        return Invoke(null, method, args);
    }

    private static object Invoke(object target, string method, object[] args)
    {
        // Picks the first method with a matching name and argument count; overloads with the same
        // count aren't told apart.
        MethodInfo info = typeof(RaldeDexManager).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length);
        try { return info.Invoke(info.IsStatic ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeDex");
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');

    // Runs the agent as Device Manager does, for a state set up before the window opens.
    public static string Agent(string args)
    {
        // Redirecting output needs UseShellExecute false; all output is read before WaitForExit,
        // so a full pipe can't stall the agent.
        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Folder, "RaldeDexWindowsAgent.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    // Sets a value of the agent's state file, as a tester does for what only the server knows.
    public static void Edit(string name, object value)
    {
        System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
        string file = Path.Combine(Data, "agent-state.json");
        // A missing file starts an empty state, and a JSON object deserialises to a string-keyed
        // dictionary.
        Dictionary<string, object> state = File.Exists(file) ? (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(file)) : new Dictionary<string, object>();
        state[name] = value;
        // Recreates the folder, which Reset may have deleted.
        Directory.CreateDirectory(Data);
        File.WriteAllText(file, json.Serialize(state));
    }

    // A computer that is set up: agent and service installed and running, enrolled, tile installed.
    public static void Ready()
    {
        // The service is started only after this first agent call; the other two calls run once it
        // is running.
        Agent("--package-self-update " + Folder);
        using (ServiceController service = new ServiceController("RaldeDexAgent")) service.Start();
        Agent("--owner-qr");
        Agent("--package-install " + Folder);
    }

    public Snapshot Snap { get { return Get<Snapshot>("snap"); } }

    public async Task Page(string title)
    {
        NavItem item = Get<Dictionary<string, NavItem>>("nav")[title];
        // OnClick is protected, so it is invoked through reflection, as a mouse click would invoke
        // it.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(item, new object[] { EventArgs.Empty });
        Assert.Equal(title, Get<string>("currentPage"));
        // A short pause lets queued UI work for the new page run.
        await Task.Delay(10);
    }

    public IEnumerable<Control> All(Control parent = null)
    {
        // Walks depth-first from the pages container, yielding each parent before its children.
        foreach (Control child in (parent ?? Get<Control>("pages")).Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    // Clicks the page's button and waits until its task has finished.
    public async Task Click(string button)
    {
        // Takes the first button whose text matches exactly, on any page under the pages control.
        Button target = All().OfType<Button>().FirstOrDefault(b => b.Text == button);
        Assert.True(target != null, "No button " + button + " on " + Get<string>("currentPage"));
        target.PerformClick();
        // The pause gives the click's task time to set busy, before the wait below can pass
        // straight away.
        await Task.Delay(100);
        await Until(() => !Get<bool>("busy") && !Form.UseWaitCursor);
    }

    public bool Shows(string text)
    {
        // Text boxes are skipped, so typed input or output text doesn't count as shown.
        return All().Any(c => !(c is TextBoxBase) && c.Text.Contains(text));
    }

    public string Details { get { return Text("output"); } }
}
