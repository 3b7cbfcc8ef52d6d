/*
 * Checks the rule methods on User and the ThumbManager helpers inside a started app harness. VIP
 * status comes from the out_time and cur_time strings in vipInfo. Dev status comes from the
 * config's dis value together with the locally stored dis flag, and the rating prompt from score,
 * dis and the local pj flag. Each step builds on the config and flags left by the step before it,
 * so the order of assertions matters. The thumbnail test writes real images with SkiaSharp and
 * decodes the generated files to check their sizes.
 */
using FormatConvert_Mobile;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace FormatConvert_Mobile.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Produces a time shifted from now by the given number of days, in the same text form the
        /// vipInfo fields use; Time(1) is this moment tomorrow and Time(-2) is two days ago.
        /// </summary>
        static string Time(double days) => DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public async Task IsVipIsDevAndNeedPjFollowTheServersTimesTheConfigAndTheLocalFlags()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            var user = User.Shared();

            Assert.False(user.IsVip());
            // With cur_time a day before out_time the user is VIP, and moving cur_time two days
            // ahead ends it. The last case keeps cur_time before out_time but puts both in the
            // past and is still not VIP, so cur_time preceding out_time is not enough on its own.
            user.vipInfo = new JObject { ["out_time"] = Time(1), ["cur_time"] = Time(0) };
            Assert.True(user.IsVip());
            user.vipInfo["cur_time"] = Time(2);
            Assert.False(user.IsVip());
            user.vipInfo["cur_time"] = Time(-2);
            user.vipInfo["out_time"] = Time(-1);
            Assert.False(user.IsVip());

            // the stand-in's config has dis 1: not a dev build, whatever the local flag says
            Assert.False(user.IsDev());
            // With the config's dis at 0 the build counts as dev. Storing the local dis flag as
            // "1" turns it back off, so a 1 from either source rules dev out.
            user.appCfg["dis"] = 0;
            Assert.True(user.IsDev());
            UserDefault.Shared().SetObject("dis", "1");
            Assert.False(user.IsDev());
            // Resets the local flag so the rating checks below depend only on the config's dis.
            UserDefault.Shared().SetObject("dis", "0");

            // a rating is asked for only with a positive score, outside dev builds, and once
            Assert.False(user.NeedPj());
            // A score of 5 alone is not enough because dis is still 0 from above, which makes this
            // a dev build. Setting dis to 1 allows the prompt, and storing pj as "1" marks it as
            // already asked.
            user.appCfg["score"] = 5;
            Assert.False(user.NeedPj());
            user.appCfg["dis"] = 1;
            Assert.True(user.NeedPj());
            UserDefault.Shared().SetObject("pj", "1");
            Assert.False(user.NeedPj());
        }

        [Fact]
        public async Task ThumbManagerGivesIconsByTypeThumbnailsForPicturesAndPreviewsThePlatformCannotShow()
        {
            await using var app = await AppHarness.StartAsync();
            // Icons are chosen by extension without regard to case, so a.DOCX gives word.png. dwg
            // maps to cad.png, and a type with no icon such as txt falls back to file.png.
            Assert.Equal("word.png", await app.Phone.Run(() => ThumbManager.ThumbForFile(PathManager.SavePathFile("a.DOCX"))));
            Assert.Equal("cad.png", await app.Phone.Run(() => ThumbManager.ThumbForFile(PathManager.SavePathFile("plan.dwg"))));
            Assert.Equal("file.png", await app.Phone.Run(() => ThumbManager.ThumbForFile(PathManager.SavePathFile("notes.txt"))));

            string photo = PathManager.SavePathFile("photo.png");
            // A 400×200 picture gets a thumbnail file under ThumbPath at 180×90, which keeps its
            // 2:1 shape.
            using (var bitmap = new SKBitmap(400, 200))
                File.WriteAllBytes(photo, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray());
            string thumb = await app.Phone.Run(() => ThumbManager.ThumbForFile(photo));
            Assert.StartsWith(PathManager.ThumbPath(), thumb);
            using (var small = SKBitmap.Decode(thumb))
                Assert.Equal((180, 90), (small.Width, small.Height));
            // A second call for the same picture returns the same thumbnail path.
            Assert.Equal(thumb, await app.Phone.Run(() => ThumbManager.ThumbForFile(photo)));

            // A png comes back unchanged as its own preview. The .bmp-named file instead gets a
            // new preview under PreviewPath, scaled from 2000×1000 to 1024×512.
            Assert.Equal(photo, await app.Phone.Run(() => ThumbManager.PreviewForImage(photo)));
            string bmp = PathManager.SavePathFile("scan.bmp");
            using (var bitmap = new SKBitmap(2000, 1000))
            using (var stream = File.Create(bmp))
                bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
            string preview = await app.Phone.Run(() => ThumbManager.PreviewForImage(bmp));
            Assert.StartsWith(PathManager.PreviewPath(), preview);
            using (var shown = SKBitmap.Decode(preview))
                Assert.Equal((1024, 512), (shown.Width, shown.Height));

            // isImage matches extensions without regard to case.
            Assert.True(ThumbManager.isImage("A.JPEG"));
            Assert.False(ThumbManager.isImage("a.pdf"));
        }
    }
}
