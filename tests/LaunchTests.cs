/*
 * Tests the launch patch that VellezaCloudLaunch writes for the workbench, and the start of the
 * workbench itself. The patch is read back as a JSON array of entries, and helpers pick out
 * entries by type and modules by id. Both the settings file and the archive folder are checked on
 * disk. The last test starts a small shell-script workbench and checks what it received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LaunchTests
{
    /// <summary>
    /// A connection built by hand, with no server behind it, so WritePatch can be tested on its
    /// own. Archive stays null unless a test passes a permission.
    /// </summary>
    private static VellezaCloudConnection Connection(VellezaArchivePermission archive = null) => new VellezaCloudConnection
    {
        ModelBaseUrl = "http://127.0.0.1:8/api/model-proxy/v1",
        DefaultModel = "shellG-1",
        Models = new object[] { new Dictionary<string, object> { { "id", "shellG-1" } } },
        Archive = archive
    };

    private static List<Dictionary<string, object>> Entries(string patch) =>
        ((object[])VellezaAccountClient.Json().DeserializeObject(File.ReadAllText(patch))).Cast<Dictionary<string, object>>().ToList();

    private static Dictionary<string, object> Entry(List<Dictionary<string, object>> entries, string type) =>
        entries.Single(entry => entry.ContainsKey("type") && (string)entry["type"] == type);

    /// <summary>
    /// Looks for the module across the module lists of every entry. Null means no entry adds it.
    /// </summary>
    private static Dictionary<string, object> Module(List<Dictionary<string, object>> entries, string id) =>
        entries.Where(entry => entry.ContainsKey("modules")).SelectMany(entry => (object[])entry["modules"])
            .Cast<Dictionary<string, object>>().SingleOrDefault(module => (string)module["id"] == id);

    [Fact]
    public void The_patch_gives_the_workbench_the_account_model_and_drops_the_keys_it_supplies()
    {
        using var stand = new Stand();
        string settings = Path.Combine(stand.Root, "cloud-settings.json");
        // Three keys that the patch supplies sit next to one key it does not, so the test can show
        // that only the supplied keys are removed.
        File.WriteAllText(settings, "{\"llm-pi-ai\":{},\"llm-deepseek\":{},\"agent-default-model\":{},\"theme\":\"dark\"}");
        var entries = Entries(VellezaCloudLaunch.WritePatch(stand.Root, Connection()));
        var provider = Stand.Json(Entry(entries, "llm-pi-ai"), "config", "providers", "velleza-cloud");
        // apiKey holds the name of the environment variable the token is passed in, not the token
        // itself.
        Assert.Equal(("http://127.0.0.1:8/api/model-proxy/v1", "VELLEZA_ACCOUNT_TOKEN"), (provider["baseUrl"], provider["apiKey"]));
        Assert.Equal(settings, Stand.Json(Entry(entries, "settings"), "config")["filename"]);
        Assert.Equal("{\"theme\":\"dark\"}", File.ReadAllText(settings));
        Assert.Null(Module(entries, "velleza-context-archive"));
        Assert.False(Directory.Exists(Path.Combine(stand.Root, "context-archive")));

        // When the settings file is not valid JSON, it is kept aside as a recovered copy and
        // replaced with an empty object.
        File.WriteAllText(settings, "{not json");
        VellezaCloudLaunch.WritePatch(stand.Root, Connection());
        Assert.Equal("{not json", File.ReadAllText(Directory.GetFiles(stand.Root, "cloud-settings.recovered-*.json").Single()));
        Assert.Equal("{}", File.ReadAllText(settings));
    }

    [Fact]
    public void An_archive_permission_adds_the_consent_file_and_the_archive_module()
    {
        using var stand = new Stand();
        // Consent is on but the policy is off. The consent file below records enabled as false, so
        // consent alone does not switch archiving on.
        var archive = new VellezaArchivePermission { AccountId = "acct-1", Enabled = true, PolicyEnabled = false, Revision = 3, NoticeVersion = "2026-11-18-v1" };
        var entries = Entries(VellezaCloudLaunch.WritePatch(stand.Root, Connection(archive)));
        string folder = Path.Combine(stand.Root, "context-archive");
        Assert.Equal("{\"schemaVersion\":1,\"accountId\":\"acct-1\",\"enabled\":false,\"revision\":3}", File.ReadAllText(Path.Combine(folder, "consent.json")));
        var options = (Dictionary<string, object>)Module(entries, "velleza-context-archive")["options"];
        // The module's installationId must be the same value as the one saved in the archive
        // folder.
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "installation-id.txt")), options["installationId"]);
        Assert.Equal(("acct-1", Path.Combine(folder, "consent.json")), (options["accountId"], options["consentFilename"]));
    }

    [Fact]
    public void The_workbench_starts_with_the_patch_and_token_and_talks_to_the_account_panel()
    {
        using var stand = new Stand();
        var session = stand.Register("li@example.cn");
        string patch = VellezaCloudLaunch.WritePatch(VellezaCloudLaunch.AccountHome(stand.Root, stand.Client.Server, session.Id), session.Connection);
        // A workbench that notes its argument and token, asks for the account status, notes the
        // answer and ends.
        string workbench = Path.Combine(stand.Root, "workbench");
        // The script writes its first argument and the token variable to a .seen file, prints an
        // account:status request, then reads lines until one holds account-result, appends that
        // line and exits.
        File.WriteAllText(workbench, "#!/bin/sh\nprintf '%s\\n%s\\n' \"$1\" \"$VELLEZA_ACCOUNT_TOKEN\" > \"$0.seen\"\n" +
            "echo '{\"type\":\"account:status\",\"requestId\":\"" + Guid.NewGuid() + "\"}'\n" +
            "while read -r line; do case \"$line\" in *account-result*) echo \"$line\" >> \"$0.seen\"; exit;; esac; done\n");
        // The script has to be marked executable before it can be started. This test relies on
        // chmod and sh being available.
        Process.Start("chmod", "+x " + workbench).WaitForExit();
        Ui.Run(() => { using (var app = new App(stand.Client, stand.Root, session, workbench, patch)) Application.Run(app); });
        var seen = File.ReadAllLines(workbench + ".seen");
        // The first line seen is the patch path passed as the argument, and the second is the
        // session token from the environment.
        Assert.Equal((patch, session.Token), (seen[0], seen[1]));
        Assert.Equal("li@example.cn", Stand.Json(VellezaAccountClient.Parse(seen[2]), "value", "account")["email"]);
    }
}
