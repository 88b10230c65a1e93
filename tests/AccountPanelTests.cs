/*
 * Tests the account panel that carries account requests from the workbench, checking that status
 * and redeem messages come back as results. Work is run at once on the calling thread, and each
 * result is stored as parsed JSON. A code only becomes redeemable after the test adds it to the
 * server, and it can be redeemed once.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class AccountPanelTests
{
    [Fact]
    public void Status_and_redeem_come_back_to_the_workbench_as_account_results()
    {
        using var stand = new Stand();
        var session = stand.Register("li@example.cn");
        var results = new List<Dictionary<string, object>>();
        using var panel = App.AccountPanel(stand.Client, session, action => action(), value => results.Add(Stand.Json(value)));
        // Sends one JSON request with a fresh requestId and an optional code, then waits for the
        // panel to finish before taking the newest result.
        Dictionary<string, object> Ask(string type, string code = null)
        {
            string message = "{\"type\":\"" + type + "\",\"requestId\":\"" + Guid.NewGuid() + "\"" + (code == null ? "" : ",\"code\":\"" + code + "\"") + "}";
            Assert.True(panel.Receive(message));
            panel.Pending.Wait();
            return results[results.Count - 1];
        }

        var status = Ask("account:status");
        Assert.Equal(true, status["ok"]);
        Assert.Equal("li@example.cn", Stand.Json(status, "value", "account")["email"]);
        Assert.Equal("inactive", Stand.Json(status, "value", "entitlement")["status"]);

        // Before AddCode the server holds no codes, so any code is refused as invalid.
        Assert.Equal("code-invalid", Ask("account:redeem", "NO-SUCH-CODE")["code"]);
        stand.Server.AddCode("GIFT-30", "专业版", 1000000, 30);
        var redeemed = Ask("account:redeem", "GIFT-30");
        Assert.Equal(true, redeemed["ok"]);
        Assert.Equal("active", Stand.Json(redeemed, "value", "entitlement")["status"]);
        // Redeeming the same code again gives code-used rather than a second grant.
        Assert.Equal("code-used", Ask("account:redeem", "GIFT-30")["code"]);
    }
}
