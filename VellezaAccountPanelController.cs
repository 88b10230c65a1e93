/*
 * Turns JSON panel messages into status and redeem calls on an injected operation and sends each
 * outcome back through a dispatcher. Receive validates a message, then under the shared lock
 * either replies with a failure at once or starts one background task whose token is linked to the
 * controller lifetime. Results are published only while the document generation captured at the
 * start is unchanged, so InvalidateDocument and Stop silence earlier work. Dispose stops the
 * controller and blocks until the tracked tasks finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

internal sealed class VellezaAccountPanelController : IDisposable
{
    private readonly object sync = new object();
    /// <summary>
    /// Each redeem id that passed the checks, kept for the controller's life; a repeated id is
    /// answered busy, and once 1024 ids are held every later redeem that gets past the rate-limit
    /// check is answered busy.
    /// </summary>
    private readonly HashSet<string> redeemedRequests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Task> operations = new HashSet<Task>();
    private readonly Func<string, string, CancellationToken, object> perform;
    private readonly Action<Action> dispatch;
    private readonly Action<object> publish;
    private readonly Func<long> monotonicMilliseconds;
    private readonly string accountId;
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Non-null while a request runs; at most one request runs at a time.
    /// </summary>
    private CancellationTokenSource requestCancellation;
    private string activeRequestId;
    /// <summary>
    /// Each request captures this value, and its result is published only while the value is
    /// unchanged.
    /// </summary>
    private long documentGeneration;
    private long redeemAfter;
    private bool stopped;
    private bool disposed;

    internal VellezaAccountPanelController(string accountId,
                                            Func<string, string, CancellationToken, object> perform,
                                            Action<Action> dispatch,
                                            Action<object> publish,
                                            Func<long> monotonicMilliseconds = null)
    {
        this.accountId = accountId;
        this.perform = perform;
        this.dispatch = dispatch;
        this.publish = publish;
        // Converts ticks to milliseconds: 25,000,000 ticks at 10,000,000 per second give 2500.
        this.monotonicMilliseconds = monotonicMilliseconds ?? delegate {
            return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        };
    }

    internal Task Pending
    {
        get
        {
            // Copied under the lock because finishing tasks remove themselves from the set.
            lock (sync) return Task.WhenAll(new List<Task>(operations).ToArray());
        }
    }

    /// <summary>
    /// Returns false only for null or for text not starting with '{'; every other message counts as
    /// handled, even one dropped without a reply.
    /// </summary>
    internal bool Receive(string message)
    {
        if (message == null || !message.StartsWith("{", StringComparison.Ordinal)) return false;
        if (message.Length > 4096) return true;
        Dictionary<string, object> fields;
        try { fields = VellezaAccountClient.Parse(message); }
        catch (VellezaAccountException) { return true; }
        object value;
        string type = fields.TryGetValue("type", out value) ? value as string : null;
        object requestValue;
        string requestId = fields.TryGetValue("requestId", out requestValue) ? requestValue as string : null;
        // The id must be a 36-character hyphenated GUID; other types or ids are dropped silently.
        if ((type != "account:status" && type != "account:redeem") || requestId == null || requestId.Length != 36 || !Guid.TryParseExact(requestId, "D", out _)) return true;
        string action = type == "account:status" ? "status" : "redeem";
        foreach (string key in fields.Keys)
        {
            if (key != "type" && key != "requestId" && !(action == "redeem" && key == "code")) return true;
        }
        object codeValue;
        string code = fields.TryGetValue("code", out codeValue) ? codeValue as string : null;
        lock (sync)
        {
            if (stopped) return true;
            // A repeat of the running id, in any letter case, gets no reply.
            if (string.Equals(activeRequestId, requestId, StringComparison.OrdinalIgnoreCase)) return true;
            long generation = documentGeneration;
            // Rate-limit is checked before busy, so a rate-limited redeem reports rate-limit even
            // while another request runs.
            if (action == "redeem" && monotonicMilliseconds() < redeemAfter)
            {
                Publish(generation, Failure(action, requestId, "rate-limit", false));
                return true;
            }
            if (requestCancellation != null || redeemedRequests.Contains(requestId) || (action == "redeem" && redeemedRequests.Count >= 1024))
            {
                Publish(generation, Failure(action, requestId, "busy", false));
                return true;
            }
            if (action == "redeem" && (string.IsNullOrWhiteSpace(code) || code.Length > 512 || HasControl(code)))
            {
                Publish(generation, Failure(action, requestId, "code-invalid", false));
                return true;
            }
            // Recorded before perform runs, so resending a redeem that failed or was cancelled is
            // answered busy.
            if (action == "redeem") redeemedRequests.Add(requestId);
            CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            requestCancellation = cancellation;
            activeRequestId = requestId;
            Task task = Task.Run(delegate {
                object result = null;
                try
                {
                    object outcome = perform(action, code, cancellation.Token);
                    // An outcome arriving after cancellation is dropped, and nothing is published.
                    cancellation.Token.ThrowIfCancellationRequested();
                    result = new { type = "velleza:account-result", accountId, action, requestId, ok = true, value = outcome };
                }
                catch (OperationCanceledException) { }
                catch (VellezaAccountPanelException exception)
                {
                    // The retry delay is clamped to 1 to 300 seconds: 50 ms becomes 1000, and
                    // 600000 becomes 300000.
                    if (action == "redeem" && exception.Code == "rate-limit") lock (sync) redeemAfter = monotonicMilliseconds() + Math.Max(1000, Math.Min(300000, exception.RetryAfterMilliseconds));
                    result = Failure(action, requestId, exception.Code, exception.OutcomeUnknown);
                }
                catch (Exception) { result = Failure(action, requestId, "unavailable", action == "redeem"); }
                finally
                {
                    lock (sync)
                    {
                        if (ReferenceEquals(requestCancellation, cancellation))
                        {
                            requestCancellation = null;
                            activeRequestId = null;
                        }
                    }
                    cancellation.Dispose();
                }
                // Published after the slot is freed, so a panel reacting to the result can start
                // its next request.
                if (result != null) Publish(generation, result);
            });
            operations.Add(task);
            task.ContinueWith(delegate(Task completed) {
                lock (sync) operations.Remove(completed);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        return true;
    }

    private static bool HasControl(string value)
    {
        foreach (char c in value) if (char.IsControl(c)) return true;
        return false;
    }

    private object Failure(string action, string requestId, string code, bool outcomeUnknown)
    {
        return new { type = "velleza:account-result", accountId, action, requestId, ok = false, code, outcomeUnknown };
    }

    private void Publish(long generation, object value)
    {
        // Checked before queuing and again inside the dispatched callback, so a result queued just
        // before InvalidateDocument or Stop is still dropped.
        lock (sync) if (stopped || generation != documentGeneration) return;
        dispatch(delegate {
            lock (sync) { if (stopped || generation != documentGeneration) return; }
            publish(value);
        });
    }

    internal void InvalidateDocument()
    {
        lock (sync)
        {
            if (stopped) return;
            // Replies to older requests are muted; the cancelled task frees the slot in its
            // finally block.
            documentGeneration++;
            if (requestCancellation != null) requestCancellation.Cancel();
        }
    }

    internal void Stop()
    {
        lock (sync)
        {
            if (stopped) return;
            stopped = true;
            documentGeneration++;
        }
        // Cancelled outside the lock; this also cancels any linked request token.
        lifetime.Cancel();
    }

    public void Dispose()
    {
        Stop();
        Task pending;
        lock (sync)
        {
            // Only the first call waits; lifetime is disposed even if waiting throws.
            if (disposed) return;
            disposed = true;
            pending = Task.WhenAll(new List<Task>(operations).ToArray());
        }
        try { pending.GetAwaiter().GetResult(); }
        finally { lifetime.Dispose(); }
    }
}
