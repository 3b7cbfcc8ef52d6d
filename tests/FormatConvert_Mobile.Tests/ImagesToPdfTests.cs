/*
 * These tests exercise the images-to-PDF page. One test gathers images from the album, a device
 * file, a clipboard web link, a web page's img tags and the library, then reorders, deletes,
 * previews and converts them. The other follows the clipboard web-image tile onto the same page.
 * WebSite serves PNGs drawn with SkiaSharp. The page's list is read straight from
 * ImageConvertViewModel.MediaFiles, whose last entry is always the 添加图片 add tile.
 */
using System.IO.Compression;
using FormatConvert_Mobile;
using FormatConvert_Mobile.ViewModels;
using FormatConvert_Mobile.Views;
using SkiaSharp;

namespace FormatConvert_Mobile.Tests
{
    public class ImagesToPdfTests
    {
        /// <summary>
        /// The current page's BindingContext is cast through app.Phone.Run, so this throws unless
        /// an ImageConvertViewModel is showing.
        /// </summary>
        static Task<string[]> Names(AppHarness app) =>
            app.Phone.Run(() => ((ImageConvertViewModel)Phone.CurrentPage.BindingContext).MediaFiles.Select(m => m.FileName).ToArray());

        [Fact]
        public async Task J05_ImagesFromEveryWayAreAddedReorderedDeletedAndConvertedToOnePdf()
        {
            await using var site = await WebSite.StartAsync();
            string red = WebSite.Png(Path.Combine(site.Folder, "red.png"), SKColors.Red);
            string green = WebSite.Png(Path.Combine(site.Folder, "green.png"), SKColors.Green);
            WebSite.Png(Path.Combine(site.Folder, "web.png"), SKColors.Gray);
            WebSite.Png(Path.Combine(site.Folder, "inpage.png"), SKColors.Yellow);
            // The page refers to inpage.png by its full URL, so extracting from page.html has
            // exactly one image to fetch.
            File.WriteAllText(Path.Combine(site.Folder, "page.html"), $"<p><img src=\"{site.Url}inpage.png\"></p>");
            // The clipboard holds the web.png link. The 网络图片 prompt shows it in brackets, and the
            // empty answer given later accepts it.
            await using var app = await AppHarness.StartAsync(clipboard: site.Url + "web.png");
            await app.SignedIn();
            await app.MakeVip();
            string blue = WebSite.Png(Path.Combine(app.DataDir, "blue.png"), SKColors.Blue);
            File.Copy(green, PathManager.SavePathFile("lib.png"));

            await app.Tap("多图合成PDF");
            // The tile opens the album at once, and two paths joined by ';' add two images in that
            // order.
            await app.Answer("album", red + ";" + green);
            await app.Tap("添加图片");
            await app.Answer("sheet", "相册");
            await app.Answer("album", blue);
            await app.Tap("添加图片");
            await app.Answer("sheet", "本机文件");
            await app.Answer("file picker", blue);
            await app.Tap("添加图片");
            await app.Answer("sheet", "网络图片");
            await app.Answer("输入图片网络链接 [" + site.Url + "web.png]", "");
            await app.Tap("添加图片");
            await app.Answer("sheet", "网页提取");
            await app.Answer("输入网页链接地址", site.Url + "page.html");
            await app.Tap("添加图片");
            await app.Answer("sheet", "文件库");
            await app.Tap("lib.png", 1);
            await app.Tap("button 使用");
            var names = await Names(app);
            // There are eight entries: the four named ones, the web and in-page images (whose
            // names are not checked), lib.png, then the add tile.
            Assert.Equal(new[] { "red.png", "green.png", "blue.png", "blue.png" }, names.Take(4));
            Assert.Equal(new[] { "lib.png", "添加图片" }, names.Skip(6));
            Assert.Equal(8, names.Length);

            // drag the first image onto the third, delete the second one then, preview the first
            var screen = await app.Screen();
            int redItem = screen.Find("red.png").Number;
            int thirdItem = screen.Items.Where(i => i.Label.Contains("(draggable)")).ElementAt(2).Number;
            // Typing a position into a draggable item moves the item there, so red, green, blue
            // becomes green, blue, red.
            await app.Phone.Run(() => Screen.Current().Items[redItem - 1].Type(thirdItem.ToString()));
            Assert.Equal(new[] { "green.png", "blue.png", "red.png" }, (await Names(app)).Take(3));
            // The first delete button belongs to the first image, green, which leaves blue, red.
            await app.Phone.Run(() => Screen.Current().Items.Where(i => i.Label == "button delete.png").First().Tap());
            Assert.Equal(new[] { "blue.png", "red.png" }, (await Names(app)).Take(2));
            await app.Tap("red.png");
            // The preview opens on red at index 1 and holds the six images, without the add tile.
            Assert.Equal(1, app.Phone.Ext.LastPreview.StartIndex);
            Assert.Equal(6, app.Phone.Ext.LastPreview.Images.Length);

            await app.Tap("toolbar 转换");
            await app.Toast("success: 转换成功!", 20);
            // Only the conversion toast may show, not 处理完成！.
            Assert.DoesNotContain("success: 处理完成！", app.Phone.Toasts);
            string pdf = Assert.Single(Directory.GetFiles(PathManager.SavePath(), "*.pdf"));
            // The result is read as a zip of numbered PNGs, one per image in list order. So
            // 001.png is red, the second image after blue, and has red's byte length.
            using var zip = ZipFile.OpenRead(pdf);
            Assert.Equal(new[] { "000.png", "001.png", "002.png", "003.png", "004.png", "005.png" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(File.ReadAllBytes(red).Length, zip.GetEntry("001.png").Length);
        }

        [Fact]
        public async Task J06_AWebImageFromTheClipboardGoesOnToImagesToPdf()
        {
            await using var site = await WebSite.StartAsync();
            WebSite.Png(Path.Combine(site.Folder, "photo.png"), SKColors.Red);
            await using var app = await AppHarness.StartAsync(clipboard: site.Url + "photo.png");
            await app.SignedIn();

            await app.Tap("网络图片转PDF");
            await app.Answer("输入图片网络链接 [" + site.Url + "photo.png]", "");

            // The tile leads to ImageConvertPage, which holds the downloaded image and the add
            // tile.
            Assert.IsType<ImageConvertPage>(await app.Phone.Run(() => Phone.CurrentPage));
            var names = await Names(app);
            Assert.Equal(2, names.Length);
            Assert.EndsWith(".png", names[0]);
            await app.Tap("toolbar 转换");
            // Without VIP, the conversion stops at the VIP prompt.
            await app.Answer("需要VIP才可以转换", "取消");
        }
    }
}
