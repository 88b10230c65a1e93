/*
 * Starts a desktop launcher that signs the user in, writes a launch patch for the session and runs
 * a workbench process with the account token in its environment. While the workbench runs, each
 * line it writes to standard output is posted to the UI thread and either handled by the account
 * panel or treated as a command, and every status from the panel or the update controller goes
 * back as one JSON line on its standard input. The update controller checks, downloads and
 * verifies releases on a background task and publishes each stage. After the user confirms, the
 * installer is launched once the message loop has ended; a logout loops back to the sign-in form.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Connection details carried by a session; Main passes them to VellezaCloudLaunch.WritePatch to
/// build the workbench's launch patch.
/// </summary>
internal sealed class VellezaCloudConnection
{
    internal string ModelBaseUrl;
    internal string DefaultModel;
    internal long ExpiresAt;
    internal object[] Models;
    internal VellezaArchivePermission Archive;
}

internal sealed class VellezaArchivePermission
{
    internal string AccountId;
    internal bool Enabled;
    internal bool PolicyEnabled;
    internal long Revision;
    internal long RetentionDays;
    internal string NoticeVersion;
}

/// <summary>
/// Token reaches the workbench only through an environment variable, Id selects the account home
/// folder and the panel, and a finished session is handed back to the sign-in form after logout.
/// </summary>
internal sealed class VellezaAccountSession
{
    internal string Token;
    internal string Id;
    internal string Email;
    internal long ExpiresAt;
    internal VellezaCloudConnection Connection;
}

/// <summary>
/// Its Message is shown to the user as is, both in Main's message boxes and in update error
/// statuses.
/// </summary>
internal sealed class VellezaAccountException : Exception
{
    internal readonly bool RequiresLogin;

    internal VellezaAccountException(string message, bool requiresLogin)
        : base(message)
    {
        RequiresLogin = requiresLogin;
    }
}

internal sealed class VellezaAccountPanelException : Exception
{
    internal readonly string Code;
    internal readonly bool OutcomeUnknown;
    internal readonly int RetryAfterMilliseconds;

    internal VellezaAccountPanelException(string code, bool outcomeUnknown = false, int retryAfterMilliseconds = 0)
        : base(code)
    {
        Code = code;
        OutcomeUnknown = outcomeUnknown;
        RetryAfterMilliseconds = retryAfterMilliseconds;
    }
}

/// <summary>
/// Each instance is one status line sent to the workbench; type is the same fixed tag on every
/// status, and percent stays 0 except in download progress.
/// </summary>
internal sealed class VellezaUpdateStatus
{
    public string type { get { return "velleza:update"; } }
    public string status { get; internal set; }
    public string version { get; internal set; }
    public string sha256 { get; internal set; }
    public bool isUpdate { get; internal set; }
    public int percent { get; internal set; }
    public string message { get; internal set; }
    /// <summary>
    /// Set on the UI thread by the controller's Publish and read by App's callback to decide
    /// whether to offer installation.
    /// </summary>
    internal bool notifyReady;
}

/// <summary>
/// Pairs a release with the installer path that download returned; the pair is only recorded after
/// verify accepts that file.
/// </summary>
internal sealed class VellezaPreparedUpdate
{
    internal readonly VellezaVerifiedRelease Release;
    internal readonly string Installer;
    internal VellezaPreparedUpdate(VellezaVerifiedRelease release, string installer)
    {
        Release = release;
        Installer = installer;
    }
}

/// <summary>
/// Keeps at most one check task in flight, remembers the last verified installer and its status,
/// and gates scheduled polls by a next-check time. All mutable fields are read and written under
/// sync, and once stopped the controller publishes, starts and launches nothing.
/// </summary>
internal sealed class VellezaUpdateController : IDisposable
{
    /// <summary>
    /// An already finished task, so callers can await whatever is returned even when no check was
    /// started.
    /// </summary>
    private static readonly Task Complete = Task.FromResult(0);

    private readonly object sync = new object();
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private readonly string currentVersion;
    private readonly Func<CancellationToken, VellezaVerifiedRelease> fetch;
    private readonly Func<VellezaVerifiedRelease, CancellationToken, Action<int>, string> download;
    private readonly Action<string, VellezaVerifiedRelease> verify;
    private readonly Action<Action> dispatch;
    private readonly Action<VellezaUpdateStatus> publish;
    private readonly Func<DateTime> now;
    /// <summary>
    /// The running or last Run task; Check only starts a new one once this has completed.
    /// </summary>
    private Task operation;
    /// <summary>
    /// Cleared when a fetched release is not newer, differs from the one held, or fails
    /// verification.
    /// </summary>
    private VellezaPreparedUpdate ready;
    /// <summary>
    /// The last accepted status; a dispatched delivery goes out only if it is still this exact
    /// object, so a status overtaken before the UI thread ran it is dropped.
    /// </summary>
    private VellezaUpdateStatus state;
    /// <summary>
    /// Identity of the ready release last flagged with notifyReady, so the install prompt is
    /// offered once per release.
    /// </summary>
    private string notifiedIdentity;
    /// <summary>
    /// MinValue lets the first Poll after activation proceed.
    /// </summary>
    private DateTime nextCheck = DateTime.MinValue;
    private bool activated;
    private bool stopped;
    private bool disposed;

    internal VellezaUpdateController(
        string currentVersion,
        Func<CancellationToken, VellezaVerifiedRelease> fetch,
        Func<VellezaVerifiedRelease, CancellationToken, Action<int>, string> download,
        Action<string, VellezaVerifiedRelease> verify, Action<Action> dispatch,
        Action<VellezaUpdateStatus> publish, Func<DateTime> now)
    {
        this.currentVersion = currentVersion;
        this.fetch = fetch;
        this.download = download;
        this.verify = verify;
        this.dispatch = dispatch;
        this.publish = publish;
        this.now = now;
    }

    internal bool IsBusy { get { lock (sync) return operation != null && !operation.IsCompleted; } }
    internal VellezaPreparedUpdate Ready { get { lock (sync) return ready; } }

    /// <summary>
    /// Only the first call starts a check; later calls, and any call after Stop, return the current
    /// task or Complete.
    /// </summary>
    internal Task Activate()
    {
        lock (sync)
        {
            if (stopped || activated) return operation ?? Complete;
            activated = true;
        }
        return Check();
    }

    /// <summary>
    /// Does nothing before Activate, and before nextCheck. Example: a check that succeeds at 10:00
    /// sets nextCheck to 16:00, so the App timer's minute polls return early until then; after a
    /// failure the wait is 5 minutes.
    /// </summary>
    internal Task Poll()
    {
        lock (sync) if (stopped || !activated || now() < nextCheck) return operation ?? Complete;
        return Check();
    }

    /// <summary>
    /// Ignores activation and nextCheck, so a manual check runs at once unless one is already
    /// running, in which case that one is returned.
    /// </summary>
    internal Task Check()
    {
        lock (sync)
        {
            if (stopped) return Complete;
            if (operation != null && !operation.IsCompleted) return operation;
            operation = Task.Run(Run);
            return operation;
        }
    }

    /// <summary>
    /// Two releases count as the same only if version, hash, size and archive name all match, e.g.
    /// "1.2.0:&lt;sha&gt;:1048576:&lt;archive&gt;".
    /// </summary>
    private static string Identity(VellezaVerifiedRelease release)
    {
        return release.Version + ":" + release.Sha256 + ":" + release.Bytes + ":" + release.ArchiveName;
    }

    private void Run()
    {
        // Chooses the interval that finally sets: 6 hours after a finished check, 5 minutes
        // otherwise.
        var completed = false;
        var token = lifetime.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            Publish(new VellezaUpdateStatus { status = "checking" });
            var release = fetch(token);
            token.ThrowIfCancellationRequested();
            var newer = VellezaTrustedUpdate.CompareVersions(release.Version, currentVersion) > 0;
            VellezaPreparedUpdate current;
            lock (sync)
            {
                if (stopped) return;
                // && binds tighter than ||: ready is dropped when nothing newer exists, or when
                // the held installer belongs to a different release.
                if (!newer || ready != null && Identity(ready.Release) != Identity(release)) ready = null;
                current = ready;
            }
            if (!newer)
            {
                Publish(new VellezaUpdateStatus
                {
                    status = "ready",
                    version = release.Version,
                    isUpdate = false,
                    message = "当前已是最新版本。"
                });
                completed = true;
                return;
            }
            // A held installer for the same release is reused but verified again, since the file
            // may have changed on disk.
            var installer = current == null ? null : current.Installer;
            if (installer != null)
            {
                // These three failures only discard the reused file and fall back to a fresh
                // download; any other exception goes to the outer catch.
                try { verify(installer, release); }
                catch (InvalidDataException) { installer = null; }
                catch (IOException) { installer = null; }
                catch (UnauthorizedAccessException) { installer = null; }
                if (installer == null) lock (sync) ready = null;
            }
            if (installer == null)
            {
                Publish(new VellezaUpdateStatus
                {
                    status = "available",
                    version = release.Version,
                    sha256 = release.Sha256,
                    isUpdate = true
                });
                // The linked source is cancelled by Stop or after 15 minutes, whichever comes
                // first.
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    deadline.CancelAfter(TimeSpan.FromMinutes(15));
                    Publish(new VellezaUpdateStatus
                    {
                        status = "downloading",
                        version = release.Version,
                        isUpdate = true
                    });
                    Action<int> progress = delegate(int percent)
                    {
                        // Progress after the deadline is dropped, and Publish also drops a repeat
                        // of the same percent.
                        if (!deadline.IsCancellationRequested) Publish(new VellezaUpdateStatus
                        {
                            status = "downloading",
                            version = release.Version,
                            isUpdate = true,
                            percent = percent
                        });
                    };
                    installer = download(release, deadline.Token, progress);
                    // A download that returns after the deadline still counts as cancelled; since
                    // the lifetime token is not cancelled, an error status is published.
                    deadline.Token.ThrowIfCancellationRequested();
                }
            }
            // Every installer, reused or freshly downloaded, passes verify before it becomes
            // ready.
            verify(installer, release);
            token.ThrowIfCancellationRequested();
            lock (sync)
            {
                if (stopped) return;
                ready = new VellezaPreparedUpdate(release, installer);
            }
            Publish(new VellezaUpdateStatus
            {
                status = "ready",
                version = release.Version,
                sha256 = release.Sha256,
                isUpdate = true,
                message = "新版已准备好，可重启并安装。"
            });
            completed = true;
        }
        catch (Exception error)
        {
            // Other exception types fault the operation task, and Dispose, which waits on that
            // task, rethrows them.
            if (!ExpectedFailure(error)) throw;
            // After Stop no error is shown; a deadline timeout alone still reports one.
            if (!token.IsCancellationRequested)
            {
                // InvalidDataException from any step drops the held installer; its message, like
                // an account error's, is shown verbatim, while other failures get the generic
                // retry text.
                if (error is InvalidDataException) lock (sync) ready = null;
                Publish(new VellezaUpdateStatus
                {
                    status = "error",
                    message = error is InvalidDataException || error is VellezaAccountException
                        ? error.Message :
                    "更新暂未完成，将自动重试；也可在账户菜单手动检查。工作区未被修改。"
                });
            }
        }
        finally
        {
            // Runs on every exit, including the early returns when stopped or when nothing is
            // newer.
            lock (sync) nextCheck = now().Add(completed
                ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(5));
        }
    }

    private static bool ExpectedFailure(Exception error)
    {
        return error is InvalidDataException || error is IOException ||
            error is UnauthorizedAccessException || error is System.Net.WebException ||
            error is OperationCanceledException ||
            error is System.Security.Cryptography.CryptographicException ||
            error is VellezaAccountException;
    }

    /// <summary>
    /// Records the status under the lock, then delivers it through dispatch, so publish always runs
    /// where dispatch sends it.
    /// </summary>
    private void Publish(VellezaUpdateStatus value)
    {
        lock (sync)
        {
            if (stopped) return;
            // Progress callbacks can repeat a percent; only a change in percent or version is
            // sent.
            if (value.status == "downloading" && state != null && state.status == "downloading" &&
                state.version == value.version && state.percent == value.percent) return;
            state = value;
        }
        dispatch(delegate
        {
            lock (sync)
            {
                if (stopped || !ReferenceEquals(state, value)) return;
                // notifyReady is true only the first time a ready status for a given release is
                // delivered.
                if (value.status == "ready" && value.isUpdate && ready != null)
                {
                    value.notifyReady = notifiedIdentity != Identity(ready.Release);
                    notifiedIdentity = Identity(ready.Release);
                }
            }
            publish(value);
        });
    }

    /// <summary>
    /// Returns null while a check is running; otherwise runs a fresh check and returns the
    /// installer only if one was ready before and the same release is still ready afterwards.
    /// Example: 1.2 was ready, the check finds 1.3, ready changes, so the result is null.
    /// </summary>
    internal async Task<VellezaPreparedUpdate> PrepareInstall()
    {
        VellezaPreparedUpdate previous;
        lock (sync)
        {
            if (stopped || operation != null && !operation.IsCompleted) return null;
            previous = ready;
        }
        await Check();
        lock (sync)
        {
            if (stopped || previous == null || ready == null || state.status != "ready" ||
                Identity(previous.Release) != Identity(ready.Release)) return null;
            return ready;
        }
    }

    /// <summary>
    /// Closing is requested with a continuation rather than launching here; App runs the
    /// continuation after its message loop ends.
    /// </summary>
    internal void InstallAfterConfirmation(VellezaPreparedUpdate prepared, bool confirmed,
        Action<Action> requestClose, Action<string> launch)
    {
        if (!confirmed) return;
        // IsBusy takes sync again, which works because Monitor locks are reentrant.
        lock (sync) if (stopped || !MatchesReady(prepared) || IsBusy) return;
        var launched = false;
        requestClose(delegate
        {
            lock (sync)
            {
                // launched stops a second run of the same continuation; the exception reaches
                // Main, which shows its message.
                if (stopped || launched || !MatchesReady(prepared) || IsBusy)
                    throw new InvalidDataException("发布版本已变化，请重新检查更新。");
                // Verification and launch happen under the lock, so ready cannot change between
                // the match and the launch.
                verify(prepared.Installer, prepared.Release);
                launch(prepared.Installer);
                launched = true;
            }
        });
    }

    /// <summary>
    /// Callers hold sync.
    /// </summary>
    private bool MatchesReady(VellezaPreparedUpdate prepared)
    {
        return prepared != null && ready != null && state != null && state.status == "ready" &&
            state.isUpdate && Identity(prepared.Release) == Identity(ready.Release) &&
            prepared.Installer == ready.Installer;
    }

    /// <summary>
    /// Returns at once on repeat calls; cancelling the lifetime token ends a running download and
    /// any token check.
    /// </summary>
    internal void Stop()
    {
        lock (sync)
        {
            if (stopped) return;
            stopped = true;
        }
        lifetime.Cancel();
    }

    public void Dispose()
    {
        Stop();
        Task task;
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            task = operation;
        }
        // GetResult rethrows a fault from Run; the token source is disposed either way.
        try { if (task != null) task.GetAwaiter().GetResult(); }
        finally { lifetime.Dispose(); }
    }
}

/// <summary>
/// The program's start, and one run of the workbench for a signed-in session: each line the
/// workbench writes goes to the account panel or is a command, and whatever the controllers
/// publish goes back to it as one JSON line.
/// </summary>
internal sealed class App : ApplicationContext
{
    /// <summary>
    /// Standard input is wrapped so lines are written as UTF-8 without a byte-order mark, and
    /// AutoFlush delivers each line at once.
    /// </summary>
    private readonly Process workbench;
    private readonly StreamWriter input;
    private readonly VellezaAccountPanelController panel;
    private readonly VellezaUpdateController updates;
    /// <summary>
    /// Ticks on the UI thread every 60 seconds; Poll decides whether a check is due.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 60000 };
    /// <summary>
    /// Set by the install callback and run by Main after Application.Run returns.
    /// </summary>
    private Action install;
    /// <summary>
    /// Makes Main reopen the sign-in form instead of exiting.
    /// </summary>
    private bool signingOut;
    /// <summary>
    /// Set by Close or by the end of output; from then on Receive and Send do nothing.
    /// </summary>
    private bool ended;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var settings = ConfigurationManager.AppSettings;
        // Per-user local folder holding tokens, account homes and downloaded updates.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvoDor");
        VellezaAccountClient client;
        // A VellezaAccountException here, as with the account server setting, is shown and the
        // program ends.
        try { client = new VellezaAccountClient(settings["AccountServer"]); }
        catch (VellezaAccountException error) { MessageBox.Show(error.Message, "灵壳"); return; }
        var store = new VellezaTokenStore(root, client.Server);
        VellezaAccountSession signOut = null;
        while (true)
        {
            VellezaAccountSession session;
            using (var form = new VellezaAccountForm(client, store, signOut))
            {
                // Cancelling the sign-in form exits the program.
                if (form.ShowDialog() != DialogResult.OK) return;
                session = form.Session;
            }
            App app;
            try
            {
                // The patch is written under this account's home folder and its path is passed to
                // the workbench.
                string patch = VellezaCloudLaunch.WritePatch(VellezaCloudLaunch.AccountHome(root, client.Server, session.Id), session.Connection);
                app = new App(client, root, session, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["Workbench"]), patch);
            }
            catch (VellezaAccountException error) { MessageBox.Show(error.Message, "灵壳"); return; }
            catch (IOException) { MessageBox.Show("无法写入启动配置，请检查本机文件权限后重试。", "灵壳"); return; }
            catch (Win32Exception) { MessageBox.Show("无法启动工作台，请重新安装灵壳。", "灵壳"); return; }
            using (app)
            {
                Application.Run(app);
                // The install continuation runs after the message loop has ended and before the
                // controllers are disposed, since a stopped update controller refuses to launch.
                if (app.install != null)
                {
                    try { app.install(); }
                    catch (InvalidDataException error) { MessageBox.Show(error.Message, "灵壳更新"); }
                    return;
                }
                // A workbench that ended by itself ends the program; only a logout loops back.
                if (!app.signingOut) return;
            }
            signOut = session;
        }
    }

    internal App(VellezaAccountClient client, string root, VellezaAccountSession session, string program, string patch)
    {
        // The patch path is quoted so a path with spaces stays one argument.
        var start = new ProcessStartInfo(program, "\"" + patch + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        // The patch's apiKey and tokenEnv name this variable, so the token never appears in a file.
        start.EnvironmentVariables["VELLEZA_ACCOUNT_TOKEN"] = session.Token;
        workbench = Process.Start(start);
        input = new StreamWriter(workbench.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
        // Created on Main's thread, so posted work runs on that thread's message loop once
        // Application.Run starts.
        var context = new WindowsFormsSynchronizationContext();
        Action<Action> dispatch = action => context.Post(state => action(), null);
        panel = AccountPanel(client, session, dispatch, Send);
        // The async lambda runs as async void; waiting on IsBusy here does not block the UI
        // thread.
        updates = Updates(client, root, dispatch, async status =>
        {
            Send(status);
            // Ready is published from inside the check that found it, and PrepareInstall refuses
            // while that check is still running, so the prompt waits for it to end.
            if (!status.notifyReady) return;
            while (updates.IsBusy) await Task.Delay(100);
            Install();
        });
        // Output arrives on another thread; dispatch moves each line, and the final null, onto the
        // UI thread so ended and the controllers are touched there.
        workbench.OutputDataReceived += (sender, args) => dispatch(() => Receive(args.Data));
        workbench.BeginOutputReadLine();
        poll.Tick += delegate { updates.Poll(); };
        poll.Start();
        // The first check starts at once; later ones come from the timer.
        updates.Activate();
    }

    /// <summary>
    /// The "status" action asks for the account status; every other action redeems the given code.
    /// </summary>
    internal static VellezaAccountPanelController AccountPanel(VellezaAccountClient client, VellezaAccountSession session, Action<Action> dispatch, Action<object> publish)
    {
        return new VellezaAccountPanelController(session.Id, (action, code, cancellation) => action == "status"
            ? client.AccountStatus(session, cancellation) : client.Redeem(session, code, cancellation), dispatch, publish);
    }

    /// <summary>
    /// The running assembly's version is what releases are compared against, installers are
    /// downloaded into an updates folder under root, and UTC time drives the poll schedule.
    /// </summary>
    internal static VellezaUpdateController Updates(VellezaAccountClient client, string root, Action<Action> dispatch, Action<VellezaUpdateStatus> publish)
    {
        return new VellezaUpdateController(typeof(App).Assembly.GetName().Version.ToString(), client.LatestRelease,
            (release, cancellation, progress) => VellezaTrustedUpdate.Download(client.Server, Path.Combine(root, "updates"), release, cancellation, progress),
            VellezaTrustedUpdate.Verify, dispatch, publish, () => DateTime.UtcNow);
    }

    private void Receive(string line)
    {
        // Lines already queued when this run ended belong to a workbench that is gone.
        if (ended) return;
        if (line == null)
        {
            // The workbench closed its output: it has ended, and so does the program.
            ended = true;
            ExitThread();
            return;
        }
        // Lines the panel does not take are commands; unknown ones are ignored.
        if (panel.Receive(line)) return;
        switch (line)
        {
            case "update:check": updates.Check(); break;
            case "update:install": Install(); break;
            // Close ends the message loop, and signingOut makes Main show the sign-in form again.
            case "account:logout": signingOut = true; Close(); break;
            case "account:reload": panel.InvalidateDocument(); break;
        }
    }

    private void Send(object value)
    {
        // A workbench that has gone away, or was ended, can't be told anything; its end of output
        // ends this run.
        if (ended) return;
        // One JSON object per line; a closed pipe is ignored because the end of output will end
        // this run.
        try { input.WriteLine(VellezaAccountClient.Json().Serialize(value)); }
        catch (IOException) { }
    }

    private async void Install()
    {
        VellezaPreparedUpdate prepared = await updates.PrepareInstall();
        // The workbench may have ended while the check ran, in which case there is no one to ask.
        if (prepared == null || ended) return;
        var answer = MessageBox.Show($"灵壳 {prepared.Release.Version} 已下载并校验完成，是否立即重启并安装？", "灵壳更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // A No answer passes confirmed as false and nothing happens.
        updates.InstallAfterConfirmation(prepared, answer == DialogResult.Yes,
            continuation => { install = continuation; Close(); },
            file => Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }));
    }

    private void Close()
    {
        ended = true;
        poll.Stop();
        // Closing its input asks the workbench to quit; one that is still running after that is
        // ended.
        try { input.Close(); }
        catch (IOException) { }
        // Waits up to 5 seconds before killing the process.
        if (!workbench.WaitForExit(5000)) workbench.Kill();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        // updates.Dispose waits for a running check, which Stop has already cancelled.
        if (disposing)
        {
            poll.Dispose();
            panel.Dispose();
            updates.Dispose();
            workbench.Dispose();
        }
        base.Dispose(disposing);
    }
}
