/*
 * Runs Example.dll as the cash register against Terminal.dll on a free local port, then checks the
 * printed reply and slip. The Terminal program's first output line is read before the example
 * starts, so the example connects only once the terminal is listening.
 */
using System.Diagnostics;
using Xunit;

namespace CardTerm.Tests
{
    public class PrimerTests
    {
        [Fact]
        public void Primer_ProdajaPrekoTerminalaNaTcp()
        {
            int port = TransportTests.SlobodanPort();
            using var terminal = Process.Start(new ProcessStartInfo("dotnet", $"Terminal.dll {port} 100") { RedirectStandardOutput = true });
            try
            {
                terminal.StandardOutput.ReadLine();
                using var primer = Process.Start(new ProcessStartInfo("dotnet", $"Example.dll payspot tcp 127.0.0.1 {port} 1 1250") { RedirectStandardOutput = true, RedirectStandardInput = true });
                string izlaz = primer.StandardOutput.ReadToEnd();

                // Crn is 000001 because the Terminal program numbers its replies from 1, and this
                // is its first one.
                Assert.Contains("Status=1 ErrNumber=01 Message=ODOBRENO Amount=1250 Crn=000001", izlaz);
                Assert.Contains("\"cardNumber\": \"************1111\"", izlaz);
            }
            finally
            {
                terminal.Kill();
            }
        }
    }
}
