/*
 * Tests for VellezaAccountForm that fill in and click its controls by name, as a user would,
 * against a Stand that pairs an account server with a client and a session store. Each test builds
 * a fresh Stand. Results are read three ways: from the form's DialogResult and Session, from the
 * accountStatus label's exact message, and from what the store and server hold afterwards. Consent
 * prompts are passed in as delegates, so a test chooses the answer and can act, for example as a
 * second device, while the form waits on the question.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class AccountFormTests
{
    /// <summary>
    /// Answers No to the archive consent question, for tests where consent is not what is being
    /// checked.
    /// </summary>
    private static readonly VellezaArchiveConsentPrompt Decline = delegate { return DialogResult.No; };

    /// <summary>
    /// The status label holds the form's last message, and the tests compare it word for word with
    /// the Chinese text the form shows.
    /// </summary>
    private static string Status(Form form) => Ui.Find<Label>(form, "accountStatus").Text;

    /// <summary>Types into the form as a person would and presses its submit button.</summary>
    private static void Submit(Form form, string email, string password, string confirmation = null)
    {
        // Clicking the register tab first means a non-null confirmation registers a new account,
        // while a null one signs in to an existing account.
        if (confirmation != null) Ui.Find<Button>(form, "registerTab").PerformClick();
        Ui.Find<TextBox>(form, "accountEmail").Text = email;
        Ui.Find<TextBox>(form, "accountPassword").Text = password;
        if (confirmation != null) Ui.Find<TextBox>(form, "accountConfirmation").Text = confirmation;
        Ui.Find<Button>(form, "accountSubmit").PerformClick();
    }

    [Fact]
    public void Registering_and_signing_in_connect_save_the_session_and_ask_consent_once()
    {
        using var stand = new Stand();
        // Counts how often the form asks for consent, so the test can show that the question comes
        // only once per account.
        int asked = 0;
        VellezaArchiveConsentPrompt accept = delegate { asked++; return DialogResult.Yes; };
        var registered = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null, accept),
            form => Submit(form, "li@example.cn", "password1", "password1"));
        Assert.Equal(DialogResult.OK, registered.DialogResult);
        Assert.Equal(1, asked);
        // Accepting consent posts it to the server, which moves the archive revision from its
        // starting value to 1.
        Assert.True(registered.Session.Connection.Archive.Enabled);
        Assert.Equal(1, registered.Session.Connection.Archive.Revision);
        Assert.Equal(registered.Session.Token, stand.Store.Load().Token);

        // With the saved session cleared, the second form cannot resume it and has to sign in with
        // the typed email and password.
        stand.Store.Clear();
        var signedIn = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null, accept),
            form => Submit(form, "li@example.cn", "password1"));
        Assert.Equal(DialogResult.OK, signedIn.DialogResult);
        // Still 1 because consent was already answered for this account, so signing in again does
        // not ask.
        Assert.Equal(1, asked);
        // The server replies with a relative model path, which the client joins onto the server
        // address.
        Assert.Equal(stand.Server.Address + "/api/model-proxy/v1", signedIn.Session.Connection.ModelBaseUrl);
        Assert.Equal(signedIn.Session.Token, stand.Store.Load().Token);
    }

    [Fact]
    public void Input_checks_stop_before_any_request()
    {
        using var stand = new Stand();
        var messages = new List<string>();
        Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null), form =>
        {
            // An empty password is caught first, with the message asking for both email and
            // password.
            Submit(form, "li@example.cn", "");
            messages.Add(Status(form));
            // "short7!" is 7 characters, one short of the 8 that registering needs.
            Submit(form, "li@example.cn", "short7!", "short7!");
            messages.Add(Status(form));
            Submit(form, "li@example.cn", "password1", "password2");
            messages.Add(Status(form));
            form.Close();
        });
        Assert.Equal(new[] { "请输入邮箱和密码。", "注册密码至少需要 8 位。", "两次输入的密码不一致，请重新确认。" }, messages);
        // Signing in still fails with RequiresLogin, which shows that none of the three attempts
        // created the account on the server.
        Assert.True(Assert.Throws<VellezaAccountException>(() => stand.Client.Authenticate("li@example.cn", "password1", false, default)).RequiresLogin);
    }

    [Fact]
    public void A_saved_session_resumes_without_typing_and_one_the_server_rejects_is_dropped()
    {
        using var stand = new Stand();
        var session = stand.Register("li@example.cn");
        stand.Store.Save(session);
        // No action is passed, so the form has to finish by resuming the saved session, without
        // any typing.
        var resumed = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null, Decline));
        Assert.Equal(DialogResult.OK, resumed.DialogResult);
        Assert.Equal(session.Token, resumed.Session.Token);

        // Ends the session on the server while the store still holds its token, so the next form
        // resumes a session the server now rejects.
        stand.Client.Logout(session, default);
        var rejected = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null, Decline),
            done: form => Status(form) == "登录已过期或账号已停用，请重新登录。");
        Assert.Equal("登录已过期或账号已停用，请重新登录。", Status(rejected));
        Assert.Null(rejected.Session);
        Assert.Null(stand.Store.Load());
    }

    [Fact]
    public void Consent_changed_elsewhere_while_asking_gives_the_conflict_message()
    {
        using var stand = new Stand();
        stand.Store.Save(stand.Register("li@example.cn"));
        // Before answering Yes, this prompt signs in as another device and changes consent there.
        // That raises the server's revision, so the form's own change is based on a stale revision
        // and is refused.
        VellezaArchiveConsentPrompt otherDeviceFirst = delegate
        {
            var other = stand.Client.Authenticate("li@example.cn", "password1", false, default);
            stand.Client.SetArchivePermission(other, false, stand.Client.Connect(other, default).Archive, default);
            return DialogResult.Yes;
        };
        var form = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null, otherDeviceFirst),
            done: f => Status(f).StartsWith("留档"));
        Assert.Equal("留档设置已在其他设备修改，请重新连接后核对。", Status(form));
        Assert.Null(form.Session);
    }

    [Fact]
    public void Signing_out_clears_the_saved_session_and_ends_it_on_the_server()
    {
        using var stand = new Stand();
        var session = stand.Register("li@example.cn");
        stand.Store.Save(session);
        // The form is given the current session, and the test waits for the signed-out message to
        // show that signing out clears the store and ends the session.
        var form = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, session),
            done: f => Status(f) == "已退出账户，请重新登录。");
        Assert.Equal("已退出账户，请重新登录。", Status(form));
        Assert.Null(stand.Store.Load());
        // Connecting with the old token now requires a new login, so the session ended on the
        // server as well as locally.
        Assert.True(Assert.Throws<VellezaAccountException>(() => stand.Client.Connect(session, default)).RequiresLogin);
    }

    [Fact]
    public void The_window_buttons_minimize_and_close_the_sign_in_window()
    {
        using var stand = new Stand();
        var state = FormWindowState.Normal;
        var form = Ui.Show(() => new VellezaAccountForm(stand.Client, stand.Store, null), shown =>
        {
            // The window buttons are looked up by their accessible names.
            Button Named(string name) => shown.Controls.OfType<Button>().Single(button => button.AccessibleName == name);
            Named("最小化").PerformClick();
            // The state is read between the two clicks, because clicking close ends the form.
            state = shown.WindowState;
            Named("关闭").PerformClick();
        });
        Assert.Equal(FormWindowState.Minimized, state);
        Assert.Equal(DialogResult.Cancel, form.DialogResult);
        Assert.False(form.Visible);
    }
}
