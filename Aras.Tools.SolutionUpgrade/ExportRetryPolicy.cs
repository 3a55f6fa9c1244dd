using System;
using System.Globalization;
using System.Threading;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Bounded retry-with-backoff policy for read-only AML.
    /// Mutating AML, and faults outside <see cref="RetryableFaultCodes"/>, are never retried.
    /// </summary>
    public sealed class ExportRetryPolicy
    {
        // Fault codes treated as transient; any other fault surfaces immediately.
        private static readonly int[] RetryableFaultCodes = { 999 };

        /// <summary>
        /// With the defaults, retries wait 5 s, 10 s, then 15 s for every later retry.
        /// </summary>
        public static TimeSpan DefaultBaseDelay { get; } = TimeSpan.FromSeconds(5);
        public static TimeSpan DefaultMaxDelay { get; } = TimeSpan.FromSeconds(15);

        private readonly Action<string> _reportRetry;
        private readonly TimeSpan _baseDelay;
        private readonly TimeSpan _maxDelay;

        public ExportRetryPolicy(int maxAttempts, Action<string> reportRetry)
            : this(maxAttempts, reportRetry, DefaultBaseDelay, DefaultMaxDelay)
        {
        }

        /// <summary>Constructor with an overridable backoff schedule.</summary>
        public ExportRetryPolicy(int maxAttempts, Action<string> reportRetry, TimeSpan baseDelay, TimeSpan maxDelay)
        {
            // A value of 1 means a single attempt with no retry. Values below 1 are rejected.
            if (maxAttempts < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxAttempts));
            }

            MaxAttempts = maxAttempts;
            _reportRetry = reportRetry;
            _baseDelay = baseDelay;
            _maxDelay = maxDelay;
        }

        /// <summary>Total attempts including the first, so "1" means "no retry".</summary>
        public int MaxAttempts { get; }

        /// <summary>
        /// Invokes <paramref name="send"/> and returns its result. Read-only AML with a retryable fault is retried
        /// up to <see cref="MaxAttempts"/> total attempts; mutating AML, and faults outside
        /// <see cref="RetryableFaultCodes"/>, are invoked exactly once and their <see cref="CItemException"/>
        /// propagates to the caller unchanged.
        /// </summary>
        public XmlDocument Execute(Func<XmlDocument> send, string aml)
        {
            if (send == null)
            {
                throw new ArgumentNullException(nameof(send));
            }

            // Checked once before any call. Mutating AML is sent exactly once, with no catch.
            if (!IsReadOnlyAml(aml))
            {
                return send();
            }

            var attempt = 1;
            while (true)
            {
                try
                {
                    return send();
                }
                catch (CItemException ex) when (attempt < MaxAttempts && IsRetryableFault(ex))
                {
                    var delay = GetDelay(attempt, _baseDelay, _maxDelay);
                    // The callback may be null and runs before the sleep. The message names the
                    // attempt that just failed.
                    _reportRetry?.Invoke(BuildWarning(ex, attempt, delay));
                    if (delay > TimeSpan.Zero)
                    {
                        Thread.Sleep(delay);
                    }
                }
                // Example: MaxAttempts 3 gives attempts 1, 2 and 3, with waits after 1 and 2. A
                // failure on attempt 3 propagates.
                attempt++;
            }
        }

        /// <summary>Backoff for retry <paramref name="attempt"/> (1-based): 5 s, 10 s, then 15 s capped at the maximum.</summary>
        public static TimeSpan GetDelay(int attempt)
        {
            return GetDelay(attempt, DefaultBaseDelay, DefaultMaxDelay);
        }

        public static bool IsRetryableFault(CItemException ex)
        {
            return ex != null && Array.IndexOf(RetryableFaultCodes, ex.faultcode) >= 0;
        }

        /// <summary>
        /// True only when <paramref name="aml"/> is read-only — every Item in it uses action="get". Any mutating
        /// action (edit, add, merge, delete, ...) makes the request not read-only; missing or unparseable AML is
        /// never read-only, so the retry policy fails closed on shapes it can't verify as safe to repeat.
        /// </summary>
        public static bool IsReadOnlyAml(string aml)
        {
            if (string.IsNullOrEmpty(aml))
            {
                return false;
            }

            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(aml);
            }
            catch (XmlException)
            {
                return false;
            }

            // local-name() matches Item in any namespace. AML containing no Item is not read-only.
            var items = doc.SelectNodes("//*[local-name()='Item']");
            if (items == null || items.Count == 0)
            {
                return false;
            }

            foreach (XmlNode item in items)
            {
                if (item.Attributes == null)
                {
                    return false;
                }

                var action = item.Attributes["action"];
                // The comparison is case-sensitive, so "Get" counts as not read-only, and so does
                // a missing action.
                if (action == null || action.Value != "get")
                {
                    return false;
                }
            }

            return true;
        }

        private static TimeSpan GetDelay(int attempt, TimeSpan baseDelay, TimeSpan maxDelay)
        {
            // Linear backoff, base times attempt, capped at max. Example: a 5 s base and 15 s max
            // give 5, 10, 15, 15 s. A zero base means no sleep.
            return TimeSpan.FromTicks(Math.Min(baseDelay.Ticks * attempt, maxDelay.Ticks));
        }

        private string BuildWarning(CItemException ex, int attempt, TimeSpan delay)
        {
            return ResourceManager.ResourceManagerInstance.GetMessage(
                "WarningAttemptFailedRetrying",
                attempt.ToString(CultureInfo.InvariantCulture),
                MaxAttempts.ToString(CultureInfo.InvariantCulture),
                ex.faultcode.ToString(CultureInfo.InvariantCulture),
                ex.faultdetail,
                ((int)delay.TotalSeconds).ToString(CultureInfo.InvariantCulture));
        }
    }
}
