using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests show forms and start servers; they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The account server stand-in on a free port, optionally with a release, a client for it, and a
/// data root of its own with the program's token store in it.
/// </summary>
internal sealed class Stand : IDisposable
{
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "talvodor-tests-" + Guid.NewGuid().ToString("N"));
    internal readonly string ReleaseFile;
    internal readonly AccountServer Server;
    internal readonly VellezaAccountClient Client;
    internal readonly VellezaTokenStore Store;

    internal Stand(byte[] release = null, string version = null)
    {
        Directory.CreateDirectory(Root);
        if (release != null) File.WriteAllBytes(ReleaseFile = Path.Combine(Root, "Setup-" + version + ".exe"), release);
        Server = new AccountServer(0, ReleaseFile, version);
        Client = new VellezaAccountClient(Server.Address);
        Store = new VellezaTokenStore(Root, Client.Server);
    }

    internal VellezaAccountSession Register(string email)
    {
        var session = Client.Authenticate(email, "password1", true, CancellationToken.None);
        session.Connection = Client.Connect(session, CancellationToken.None);
        return session;
    }

    /// <summary>A published object read back from its JSON line, as the workbench reads it.</summary>
    internal static Dictionary<string, object> Json(object value, params string[] path)
    {
        var result = VellezaAccountClient.Parse(VellezaAccountClient.Json().Serialize(value));
        foreach (string key in path) result = (Dictionary<string, object>)result[key];
        return result;
    }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Root, true);
    }
}

internal static class Ui
{
    private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static Ui()
    {
        var thread = new Thread(() => { foreach (Action job in work.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs body on the one UI thread of the tests and rethrows what it threw. Mono posts every
    /// WindowsFormsSynchronizationContext callback to the thread that first made one, so all
    /// forms live on the same thread, as in the program.
    /// </summary>
    internal static void Run(Action body)
    {
        Exception failure = null;
        using var finished = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { body(); }
            catch (Exception error) { failure = error; }
            finally { finished.Set(); }
        });
        finished.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Shows the form that make gives, runs act once it is shown, and closes it when done holds, or
    /// after 30 s, unless it closed itself first.
    /// </summary>
    internal static T Show<T>(Func<T> make, Action<T> act = null, Func<T, bool> done = null) where T : Form
    {
        T form = null;
        Run(() =>
        {
            form = make();
            var limit = DateTime.UtcNow.AddSeconds(30);
            using var poll = new System.Windows.Forms.Timer { Interval = 100 };
            poll.Tick += delegate { if (form.Visible && (done != null && done(form) || DateTime.UtcNow > limit)) form.Close(); };
            form.Shown += delegate { poll.Start(); act?.Invoke(form); };
            form.ShowDialog();
        });
        return form;
    }

    internal static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];
}
