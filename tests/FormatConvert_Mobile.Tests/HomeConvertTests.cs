/*
 * These tests drive the home screen's conversion tiles end to end through AppHarness. Each test
 * starts the app, signs in, usually grants VIP and taps a tile. It then answers the prompts in the
 * order they are raised and checks the screen text, toasts and files under PathManager.SavePath.
 * Together they cover the VIP gate and its store, the one-time rating offer, the picker's type
 * filter, the 200 MB size limit, the 3D target-format choice and picking from the library.
 * Converted files are expected to keep the source's base name with the target extension and, as
 * the assertions show, the source's bytes.
 */
using FormatConvert_Mobile;

namespace FormatConvert_Mobile.Tests
{
    public class HomeConvertTests
    {
        /// <summary>A home tile, then 从本机文件选择 and the file.</summary>
        static async Task PickOnTheDevice(AppHarness app, string tile, string file)
        {
            // The answers must follow the tap in this order, because the tile first raises the
            // 选择文件 choice and only 从本机文件选择 opens the picker.
            await app.Tap(tile);
            await app.Answer("选择文件", "从本机文件选择");
            await app.Answer("file picker", file);
        }

        [Fact]
        public async Task J02_AFilePickedOnTheDeviceIsConvertedIntoTheLibrary()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();
            string source = app.MakeFile("report.docx", "words");

            await PickOnTheDevice(app, "Word转PDF", source);
            // The 处理中... popup stays up while the conversion runs, and it must be gone again once
            // the success toast has come.
            Assert.Contains("-- popup --\n处理中...", (await app.Screen()).Text);

            await app.Toast("success: 转换成功!");
            // report.docx becomes report.pdf in the library and holds the same "words" content.
            Assert.Equal("words", File.ReadAllText(PathManager.SavePathFile("report.pdf")));
            Assert.DoesNotContain("-- popup --", (await app.Screen()).Text);
        }

        [Fact]
        public async Task J02_WithoutVipATryEndsInTheVipPromptAndTheStore()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            string source = app.MakeFile("report.docx", "words");

            await PickOnTheDevice(app, "Word转PDF", source);
            // Without MakeVip the pick ends in the VIP prompt, and 升级 must open the store page,
            // which shows 专业版, with no output written.
            await app.Answer("需要VIP才可以转换", "升级");

            Assert.Contains("专业版", (await app.Screen()).Text);
            Assert.False(File.Exists(PathManager.SavePathFile("report.pdf")));
        }

        [Fact]
        public async Task J02_AMultiPageImageResultIsUnpackedIntoAFolder()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();
            string source = app.MakeFile("scan.pdf", "%PDF-1.4");

            await PickOnTheDevice(app, "PDF转图片", source);

            await app.Toast("success: 转换成功!");
            // A PDF-to-image result is unpacked into a folder named after the source (scan), with
            // no scan.png left beside it and exactly one file inside.
            string folder = PathManager.SavePathFile("scan");
            Assert.False(File.Exists(folder + ".png"));
            Assert.Equal("%PDF-1.4", File.ReadAllText(Assert.Single(Directory.GetFiles(folder))));
        }

        [Fact]
        public async Task J02_APdfTilesPickerOffersOnlyPdfFilesAndARefusedPickSaysSo()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();

            await app.Tap("PDF转Word");
            await app.Answer("选择文件", "从本机文件选择");
            // The picker's prompt names the type it filters for, and answering with a .docx anyway
            // stands for a refused pick. That must give the format error and leave the library
            // empty.
            await app.Answer("name the file (pdf)", app.MakeFile("report.docx", "words"));
            await app.Toast("error: 请选择正确的文件格式！");
            Assert.Empty(Directory.GetFileSystemEntries(PathManager.SavePath()));
        }

        [Fact]
        public async Task J02_AGltfFileIsConvertedToTheChosen3DFormatAndACancelledChoiceConvertsNothing()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();
            string model = app.MakeFile("model.gltf", "{}");

            await PickOnTheDevice(app, "3D格式转换", model);
            // Cancelling the format choice must start nothing, so no 處理中 popup appears. The second
            // round picks stl and gives model.stl.
            await app.Answer("选择转换格式", "取消");
            Assert.DoesNotContain("处理中...", (await app.Screen()).Text);

            await PickOnTheDevice(app, "3D格式转换", model);
            await app.Answer("选择转换格式", "stl");

            await app.Toast("success: 转换成功!");
            Assert.True(File.Exists(PathManager.SavePathFile("model.stl")));
        }

        [Fact]
        public async Task J03_AFileChosenFromTheLibraryIsConverted()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();
            Directory.CreateDirectory(PathManager.SavePathFile("docs"));
            // Three candidates are written: a .docx that the PDF check must refuse, and PDFs both
            // at the top and in docs.
            File.WriteAllText(PathManager.SavePathFile("scan.pdf"), "%PDF-1.4");
            File.WriteAllText(PathManager.SavePathFile("docs/inner.pdf"), "%PDF-inner");
            File.WriteAllText(PathManager.SavePathFile("note.docx"), "words");

            await app.Tap("PDF转Word");
            await app.Answer("选择文件", "文件库选择");
            // Pressing 使用 with nothing selected only warns.
            await app.Tap("button 使用");
            await app.Toast("warning: 未选择文件!");

            await app.Tap("PDF转Word");
            await app.Answer("选择文件", "文件库选择");
            await app.Tap("note.docx", 1);
            await app.Tap("button 使用");
            // A non-PDF selection is refused with a dialog instead of being converted.
            await app.Answer("请选择Pdf文件", "确定");

            // the choice moves from a file in one folder to a file in another
            await app.Tap("PDF转Word");
            await app.Answer("选择文件", "文件库选择");
            await app.Tap("scan.pdf", 1);
            await app.Tap("docs");
            await app.Tap("inner.pdf", 1);
            await app.Tap("button 使用");

            await app.Toast("success: 转换成功!");
            Assert.Equal("%PDF-inner", File.ReadAllText(PathManager.SavePathFile("inner.docx")));
            // Only the last selection is converted, so scan.pdf, selected first, gives no
            // scan.docx.
            Assert.False(File.Exists(PathManager.SavePathFile("scan.docx")));
        }

        [Fact]
        public async Task J02_ARatingGivesOneFreeConversionAndIsAskedForOnce()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            // A score of 5 in the server config, reloaded on the phone through AppCfgAsync, makes
            // a user without VIP be offered a free conversion in return for a rating.
            app.Server.Config["score"] = 5;
            await app.Phone.Run(() => User.Shared().AppCfgAsync());
            string source = app.MakeFile("report.docx", "words");

            await PickOnTheDevice(app, "Word转PDF", source);
            await app.Answer("五星好评，免费转换？", "好评");
            // 好评 opens a link starting with "rating" but converts nothing yet. The next pick
            // converts for free, and the third gets the VIP prompt again, so the offer is used
            // once and not asked for again.
            Assert.StartsWith("rating", app.Phone.Ext.LastOpened);
            Assert.False(File.Exists(PathManager.SavePathFile("report.pdf")));

            await PickOnTheDevice(app, "Word转PDF", source);
            await app.Toast("success: 转换成功!");

            await PickOnTheDevice(app, "Word转PDF", source);
            await app.Answer("需要VIP才可以转换", "取消");
        }

        [Fact]
        public async Task J02_AFileOver200MBIsRefusedAsTooLarge()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();
            string source = app.MakeFile("huge.docx", "");
            // SetLength grows the empty file to 201 × 1024 × 1024 = 210,763,776 bytes without
            // writing them, which is just over a 200 MB limit.
            using (var file = File.OpenWrite(source))
                file.SetLength(201L * 1024 * 1024);

            await PickOnTheDevice(app, "Word转PDF", source);
            await app.Toast("error: 文件过大!");
            File.Delete(source);
        }
    }
}
