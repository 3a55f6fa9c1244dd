/*
 * Checks ExportRetryPolicy built with 3 and zero delays: a get request whose first two sends throw
 * CItemException is sent three times and logs one warning per retry, while an edit request is sent
 * once and its fault propagates.
 */
using System;
using System.Xml;
using Aras.Tools.SolutionUpgrade;
using Xunit;

namespace Tests
{
    public class ExportRetryPolicyTests
    {
        [Fact]
        public void ReadOnlyAmlIsRetriedOnARetryableFaultAndMutatingAmlIsSentOnce()
        {
            var warnings = new System.Collections.Generic.List<string>();
            var policy = new ExportRetryPolicy(3, warnings.Add, TimeSpan.Zero, TimeSpan.Zero);
            int calls = 0;
            Func<XmlDocument> send = () =>
            {
                // Calls 1 and 2 throw; call 3 returns a document.
                if (++calls < 3)
                    throw new CItemException(999, "busy", "server busy");
                return new XmlDocument();
            };

            Assert.NotNull(policy.Execute(send, "<Item type='Part' action='get'/>"));
            Assert.Equal(3, calls);
            Assert.Equal(2, warnings.Count);

            calls = 0;
            Assert.Throws<CItemException>(() => policy.Execute(send, "<Item type='Part' action='edit'/>"));
            Assert.Equal(1, calls);
        }
    }
}
