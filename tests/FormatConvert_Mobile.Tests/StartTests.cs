/*
 * Starts the app, waits for the device sign-in, and checks that the 我的 tab shows that user's ID
 * and non-VIP status.
 */
using FormatConvert_Mobile;

namespace FormatConvert_Mobile.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task J01_StartSignsInTheDeviceAndTheUserPageShowsIt()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();

            string userId = (string)User.Shared().userInfo["userId"];
            await app.Tap("tab 我的");
            var screen = await app.Screen();
            Assert.Contains("ID:" + userId, screen.Text);
            Assert.Contains("非VIP", screen.Text);
        }
    }
}
