/*
 * Runs the account window: signing in, registering, resuming a stored login, and signing out. The
 * constructor lays out fixed-position controls and wires their events. When the form is shown it
 * loads a saved session and resumes it. Run then authenticates, connects, may ask for
 * cloud-archive consent, saves the session, and closes with OK. The fields pending, loggingOut,
 * busy, registering and Session hold the shared state, and SetBusy rebuilds every control's
 * enabled state, visibility and text from them. The lifetime token is cancelled on closing, and
 * every await in Run checks it before touching the form again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Asks the cloud-archive consent question; shaped as MessageBox.Show with owner, text, caption,
/// buttons, icon and default button, so a test can answer in its place.
/// </summary>
internal delegate DialogResult VellezaArchiveConsentPrompt(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton);

internal sealed class VellezaAccountForm : VellezaWindow
{
    private readonly VellezaAccountClient client;
    private readonly VellezaTokenStore store;
    private readonly VellezaArchiveConsentPrompt archiveConsentPrompt;
    /// <summary>
    /// Cancelled by FormClosing; Run returns after each await once this is set, so no result is
    /// applied to a closing window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the session being resumed, signed out, or just authenticated; while it is non-null,
    /// SetBusy keeps the input fields and tabs disabled.
    /// </summary>
    private VellezaAccountSession? pending;
    /// <summary>
    /// Assigned only after the session is saved, right before closing with DialogResult.OK, so
    /// callers can read it after the dialog returns.
    /// </summary>
    internal VellezaAccountSession? Session { get; private set; }
    private readonly TextBox email = new() { Name = "accountEmail", AccessibleName = "邮箱", TabIndex = 2 };
    private readonly TextBox password = new() { Name = "accountPassword", AccessibleName = "密码", UseSystemPasswordChar = true, TabIndex = 3 };
    private readonly TextBox confirmation = new() { Name = "accountConfirmation", AccessibleName = "确认密码", UseSystemPasswordChar = true, TabIndex = 4 };
    private readonly Label heading = new();
    private readonly Label subtitle = new();
    private readonly Label status = new() { Name = "accountStatus", AccessibleName = "账户状态", AutoSize = false };
    private readonly Label confirmLabel = new();
    private readonly Label serviceNotice = new();
    private readonly LinkLabel recover = new() { Text = "忘记密码？", AutoSize = true };
    private readonly VellezaButton signInTab = new() { Name = "signInTab", Text = "登录", TabIndex = 0 };
    private readonly VellezaButton registerTab = new() { Name = "registerTab", Text = "注册账号", TabIndex = 1 };
    private readonly VellezaButton submit = new() { Name = "accountSubmit", Primary = true, TabIndex = 5 };
    private readonly VellezaButton retry = new() { Name = "accountRetry", Text = "重新连接", Primary = true, Visible = false, TabIndex = 6 };
    private readonly VellezaButton other = new() { Name = "accountOther", Text = "使用其他账号", Visible = false, TabIndex = 7 };
    private readonly VellezaSurface confirmSurface;
    /// <summary>
    /// True when the form was opened with a session to sign out; Run then clears and logs out
    /// instead of signing in.
    /// </summary>
    private bool loggingOut;
    private bool busy;
    private bool registering;

    /// <summary>
    /// A non-null signOut puts the form in logout mode; because Shown uses ??=, the store is then
    /// not read and the shown handler starts the logout.
    /// </summary>
    internal VellezaAccountForm(VellezaAccountClient client, VellezaTokenStore store, VellezaAccountSession? signOut, VellezaArchiveConsentPrompt? archiveConsentPrompt = null)
    {
        this.client = client;
        this.store = store;
        this.archiveConsentPrompt = archiveConsentPrompt ?? new VellezaArchiveConsentPrompt(MessageBox.Show);
        pending = signOut;
        loggingOut = signOut is not null;
        Text = "灵壳 · 账户";
        ClientSize = new Size(960, 640);
        var brand = new VellezaBrandPanel { Bounds = new Rectangle(1, 1, 340, 638) };
        Controls.Add(brand);
        EnableDrag(brand);
        var eyebrow = Label("账户中心  /  ACCOUNT", 8, VellezaDesktopTheme.Muted);
        Add(eyebrow, 404, 55, 448, 24);
        heading.Font = VellezaDesktopTheme.Font(25, FontStyle.Bold);
        Add(heading, 400, 88, 456, 48);
        subtitle.Font = VellezaDesktopTheme.Font(10, FontStyle.Regular);
        subtitle.ForeColor = VellezaDesktopTheme.Muted;
        Add(subtitle, 404, 143, 448, 30);
        EnableDrag(heading);
        EnableDrag(subtitle);
        Add(signInTab, 404, 187, 216, 37);
        Add(registerTab, 636, 187, 216, 37);
        Add(Label("邮箱", 10, VellezaDesktopTheme.Text), 404, 247, 448, 24);
        AddField(email, 404, 274, 448);
        Add(Label("密码", 10, VellezaDesktopTheme.Text), 404, 331, 448, 24);
        AddField(password, 404, 358, 448);
        confirmLabel.Text = "确认密码";
        confirmLabel.ForeColor = VellezaDesktopTheme.Text;
        Add(confirmLabel, 404, 415, 448, 24);
        // The confirmation surface is kept so SetMode can hide it; it overlaps the area of
        // serviceNotice and recover, and only one group is visible per mode.
        confirmSurface = AddField(confirmation, 404, 442, 448);
        serviceNotice.Text = "模型服务已由管理员统一配置。\n登录账户，即可开始使用。";
        serviceNotice.Font = VellezaDesktopTheme.Font(10, FontStyle.Regular);
        serviceNotice.ForeColor = VellezaDesktopTheme.Muted;
        Add(serviceNotice, 404, 424, 448, 50);
        Add(recover, 404, 480, 160, 23);
        recover.LinkColor = VellezaDesktopTheme.Accent;
        recover.LinkClicked += delegate
        {
            // Opens the server's recovery page in the default browser; a Win32Exception, such as
            // when no handler is available, is reported in the status line.
            try { Process.Start(new ProcessStartInfo(client.Server + "/auth/recover") { UseShellExecute = true }); }
            catch (Win32Exception) { ShowStatus("无法打开浏览器，请访问官网的密码找回页面。", true); }
        };
        Add(submit, 404, 510, 448, 46);
        Add(retry, 404, 510, 216, 46);
        Add(other, 636, 510, 216, 46);
        status.Font = VellezaDesktopTheme.Font(9, FontStyle.Regular);
        status.ForeColor = VellezaDesktopTheme.Muted;
        Add(status, 404, 568, 448, 44);
        AddWindowControls();
        AcceptButton = submit;
        signInTab.Click += delegate { SetMode(false); };
        registerTab.Click += delegate { SetMode(true); };
        // Submits in the current mode with resume false, so the entered email and password are
        // validated first.
        submit.Click += async delegate { await Run(registering, false); };
        // Resumes the pending session or retries the logout, skipping input validation.
        retry.Click += async delegate { await Run(false, true); };
        // Deletes the stored token before dropping pending; if deleting fails, the form stays in
        // its resume state so the user can try again.
        other.Click += delegate
        {
            try
            {
                if (pending is not null) store.Clear(pending.Token);
            }
            catch (IOException) { ShowStatus("无法删除登录记录，请检查本机文件权限后重试。", true); return; }
            catch (UnauthorizedAccessException) { ShowStatus("无法删除登录记录，请检查本机文件权限后重试。", true); return; }
            pending = null;
            loggingOut = false;
            SetMode(false);
            SetBusy(false);
            email.Focus();
        };
        Shown += async delegate
        {
            try
            {
                // Loads from the store only when the constructor received no session.
                pending ??= store.Load();
            }
            catch (IOException) { ShowStatus("无法读取登录记录，请检查本机文件权限后重试。", true); return; }
            catch (UnauthorizedAccessException) { ShowStatus("无法读取登录记录，请检查本机文件权限后重试。", true); return; }
            if (pending is not null)
            {
                email.Text = pending.Email;
                // With a stored session the form verifies it at once instead of waiting for input.
                await Run(false, true);
            }
            else email.Focus();
        };
        FormClosing += delegate { lifetime.Cancel(); };
        SetMode(false);
    }

    /// <summary>
    /// AutoSize is off so the bounds set later by Add stay as given.
    /// </summary>
    private static Label Label(string text, float size, Color color) => new()
    {
        Text = text,
        Font = VellezaDesktopTheme.Font(size, FontStyle.Regular),
        ForeColor = color,
        AutoSize = false
    };

    private void Add(Control control, int x, int y, int width, int height)
    {
        control.SetBounds(x, y, width, height);
        Controls.Add(control);
    }

    private VellezaSurface AddField(TextBox field, int x, int y, int width)
    {
        // The field sits inside a 44-pixel surface, inset 14 by 11; a 448-wide field gives a
        // 420-wide text box. The surface copies the field's TabIndex so tab order follows the
        // fields.
        var surface = new VellezaSurface { Bounds = new Rectangle(x, y, width, 44), TabStop = false, TabIndex = field.TabIndex };
        field.BorderStyle = BorderStyle.None;
        field.BackColor = VellezaDesktopTheme.Surface;
        field.ForeColor = VellezaDesktopTheme.Text;
        field.Font = VellezaDesktopTheme.Font(11, FontStyle.Regular);
        field.SetBounds(14, 11, width - 28, 24);
        // The surface border shows Accent while the field has focus and Border otherwise.
        field.Enter += delegate { surface.BorderColor = VellezaDesktopTheme.Accent; surface.Invalidate(); };
        field.Leave += delegate { surface.BorderColor = VellezaDesktopTheme.Border; surface.Invalidate(); };
        surface.Controls.Add(field);
        Controls.Add(surface);
        return surface;
    }

    /// <summary>
    /// Switches between sign-in and register mode; it clears the confirmation and calls SetBusy
    /// with the unchanged busy value only to refresh the button text and states.
    /// </summary>
    private void SetMode(bool createAccount)
    {
        registering = createAccount;
        heading.Text = registering ? "开启你的创作空间" : "欢迎回来";
        subtitle.Text = registering
            ? "创建账户，与你的灵感一起出发。"
            : "登录灵壳，继续把想法变成现实。";
        signInTab.Primary = !registering;
        registerTab.Primary = registering;
        signInTab.Invalidate();
        registerTab.Invalidate();
        confirmLabel.Visible = confirmSurface.Visible = registering;
        serviceNotice.Visible = !registering;
        recover.Visible = !registering;
        confirmation.Clear();
        ShowStatus(registering ? "密码至少 8 位，请再次输入以确认。" : string.Empty, false);
        SetBusy(busy);
    }

    private void ShowStatus(string message, bool error)
    {
        status.Text = message;
        // The error flag only picks the Danger or Muted color.
        status.ForeColor = error ? VellezaDesktopTheme.Danger : VellezaDesktopTheme.Muted;
    }

    private void SetBusy(bool value)
    {
        busy = value;
        // Editing is allowed only when idle, not signing out, and with no session pending.
        bool editable = !value && !loggingOut && pending is null;
        email.Enabled = password.Enabled = confirmation.Enabled = signInTab.Enabled = registerTab.Enabled = editable;
        submit.Enabled = editable;
        // Submit stays visible while busy so its text can show progress. Logout text takes
        // priority, then verifying, then creating, then signing in.
        submit.Visible = busy || pending is null;
        submit.Text = busy ? loggingOut ? "正在退出账户…" : pending is not null ? "正在验证登录…" : registering ? "正在创建账户…" : "正在登录…"
            : registering ? "创建账户并进入" : "登录并进入";
        retry.Enabled = other.Enabled = !value;
        // Retry appears only when idle with a pending session that was not accepted. In logout
        // mode the other-account button is hidden and retry widens to 448 to fill the row.
        retry.Visible = !busy && pending is not null && Session is null;
        other.Visible = retry.Visible && !loggingOut;
        retry.Width = loggingOut ? 448 : 216;
        retry.Text = loggingOut ? "重试退出账户" : "重新连接";
        // Enter triggers whichever of retry or submit is visible.
        AcceptButton = retry.Visible ? retry : submit;
    }

    private async Task Run(bool createAccount, bool resume)
    {
        // Prevents a second run while one is in progress, such as Enter pressed during a request.
        if (busy) return;
        string enteredEmail = email.Text.Trim();
        string enteredPassword = password.Text;
        // Resumed runs skip every input check, since the session already exists.
        if (!resume)
        {
            if (enteredEmail.Length == 0 || enteredPassword.Length == 0)
            {
                ShowStatus("请输入邮箱和密码。", true);
                return;
            }
        }
        if (!resume && createAccount && enteredPassword.Length < 8) { ShowStatus("注册密码至少需要 8 位。", true); password.Focus(); return; }
        // Passwords are compared ordinally, so case and culture differences count as a mismatch.
        if (!resume && createAccount && !string.Equals(enteredPassword, confirmation.Text, StringComparison.Ordinal)) { ShowStatus("两次输入的密码不一致，请重新确认。", true); confirmation.Focus(); return; }
        SetBusy(true);
        ShowStatus(loggingOut ? "正在安全退出账户…" : "正在连接账户服务，请稍候…", false);
        try
        {
            if (loggingOut)
            {
                // The local token is removed before the server logout is called, so a failed
                // logout leaves no stored login; retry repeats both steps.
                store.Clear(pending!.Token);
                await Task.Run(() => client.Logout(pending!, lifetime.Token));
                if (lifetime.IsCancellationRequested) return;
                pending = null;
                loggingOut = false;
                password.Clear(); confirmation.Clear();
                ShowStatus("已退出账户，请重新登录。", false);
                return;
            }
            // Authenticates for a fresh submit, or when a resume has no pending session.
            if (!resume || pending is null)
                pending = await Task.Run(() => client.Authenticate(enteredEmail, enteredPassword, createAccount, lifetime.Token));
            if (lifetime.IsCancellationRequested) return;
            // Passwords are cleared as soon as authentication succeeds, before connecting.
            password.Clear(); confirmation.Clear();
            pending.Connection = await Task.Run(() => client.Connect(pending!, lifetime.Token));
            if (lifetime.IsCancellationRequested) return;
            var archive = pending.Connection.Archive;
            // Consent is asked only when the archive policy is enabled and its Revision is 0.
            if (archive is not null && archive.PolicyEnabled && archive.Revision == 0)
            {
                // A RetentionDays value of 0 selects the long-term wording; 30 gives "保留 30 天".
                string retention = archive.RetentionDays == 0 ? "长期保留，由管理员或你在账户页面手动清理" : $"保留 {archive.RetentionDays} 天";
                var choice = archiveConsentPrompt(
                    this,
                    $"是否同意将此账户在本机已有及今后的完整 AI 会话上下文上传到灵壳云端？\n\n内容包括消息、系统与项目指令、模型已读取的源码、工具输入和输出、会话引用的附件，以及中断记录。运营管理员可查看和导出，用于服务排查与改进提示词。\n\n资料将{retention}。系统会对常见密码和密钥进行脱敏，但不能保证识别所有敏感内容。\n\n拒绝不会影响 IDE 使用。你可随时在账户中心的云端留档页面撤销或删除记录。",
                    "云端上下文留档", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2);
                if (lifetime.IsCancellationRequested) return;
                // Yes sends true, any other answer sends false, and the returned archive state
                // replaces the one on the connection.
                pending.Connection.Archive = await Task.Run(() => client.SetArchivePermission(pending!, choice == DialogResult.Yes, archive, lifetime.Token));
                if (lifetime.IsCancellationRequested) return;
            }
            // Saving comes before Session is set. If Save throws, Session stays null, the form
            // stays open, and retry is offered.
            store.Save(pending);
            Session = pending;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) { }
        catch (VellezaAccountException ex)
        {
            if (lifetime.IsCancellationRequested) return;
            // An expired login drops the pending session and its stored token so the user must
            // sign in again; logout mode also ends.
            if (ex.RequiresLogin)
            {
                var expired = pending;
                pending = null;
                loggingOut = false;
                try
                {
                    if (expired is not null) store.Clear(expired.Token);
                }
                catch (IOException) { ShowStatus("无法删除过期登录记录，请检查本机文件权限后重试。", true); return; }
                catch (UnauthorizedAccessException) { ShowStatus("无法删除过期登录记录，请检查本机文件权限后重试。", true); return; }
            }
            ShowStatus(ex.Message, true);
        }
        catch (IOException) { if (!lifetime.IsCancellationRequested) ShowStatus("无法保存登录或配置，请检查本机文件权限后重试。", true); }
        catch (UnauthorizedAccessException) { if (!lifetime.IsCancellationRequested) ShowStatus("无法保存登录或配置，请检查本机文件权限后重试。", true); }
        catch (CryptographicException) { if (!lifetime.IsCancellationRequested) ShowStatus("无法加密登录记录，请检查 Windows 用户配置后重试。", true); }
        finally
        {
            // Drops this method's reference to the entered password.
            enteredPassword = null;
            // Controls are updated only while the form is not disposed.
            if (!IsDisposed) SetBusy(false);
        }
    }
}
