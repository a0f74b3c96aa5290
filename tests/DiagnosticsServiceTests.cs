/*
 * Captures what goes to Trace while the VSS service is stopped, and checks for a line naming the
 * level Trace and VSSClient.StopVssService with empty parentheses.
 */
using System.Diagnostics;
using System.IO;
using DalnoVan.ExchangeVSS;
using Xunit;

namespace DalnoVan.ExchangeVSS.Tests
{
    public class DiagnosticsServiceTests
    {
        [Fact]
        public void EachReportSaysWhereItCameFrom()
        {
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                VSSClient.StopVssService(false);
            }
            finally
            {
                // Removed in finally so other tests never write into this buffer.
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Trace VSSClient.StopVssService()", output.ToString());
        }
    }
}
