/*
 * Starts LizenzManager.exe with a Renroren.ini naming the shared stub as Dongle-IP and reads its
 * result label, first with no button named, then after clicking btnCheck.
 */
using Xunit;

namespace Tests
{
    public class LizenzManagerTests : IClassFixture<DeviceStandIn>
    {
        readonly DeviceStandIn S;

        public LizenzManagerTests(DeviceStandIn standIn)
        {
            S = standIn;
        }

        [Fact]
        public void LizenzManager_ShowsTheLicenceStatusOfTheDongle()
        {
            // No Licence.Key is provided, so the first result is the not-found message.
            S.State("sitecode=999", "deviceno=1", "mac=00A0B1C2D3E4", "decimals=0", "protocol=1");
            using (ProgramRun run = new ProgramRun("LizenzManager.exe", "[Renroren]\nDongle-IP=" + DeviceStandIn.IP + "\n", null))
            {
                Assert.Equal("Lizenz-Datei nicht gefunden (Licence.Key)", run.Driver.Click("LizenzManager", null, "lblResult"));

                // A dongle of another site code does not answer the licence request.
                S.Set("sitecode", "1");
                Assert.Equal("Dongle antwortet nicht", run.Driver.Click("LizenzManager", "btnCheck", "lblResult"));
            }
        }
    }
}
