using System.Net;
using System.Net.Http.Headers;
using FormatConvert_Mobile;
using FormatConvert_Mobile.ViewModels;

namespace FormatConvert_Mobile.Tests
{
    /// <summary>The computer's side goes through FileServer's routes, as the web page does.</summary>
    public class PcTransferTests
    {
        /// <summary>
        /// One static client serves the whole class. xUnit runs a class's tests one after another,
        /// so only one test talks to the fixed port at a time.
        /// </summary>
        static readonly HttpClient browser = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };

        /// <summary>
        /// Sends the (name, value) pairs as a form-urlencoded body.
        /// </summary>
        static Task<HttpResponseMessage> Post(string route, params (string, string)[] fields) =>
            browser.PostAsync(route, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

        static Task<HttpResponseMessage> Upload(string name, string content)
        {
            var form = new MultipartFormDataContent();
            // The content goes in a multipart field named file, carrying the given file name.
            form.Add(new StringContent(content), "file", name);
            return browser.PostAsync("uploadFile", form);
        }

        /// <summary>
        /// The names are sorted, so the checks do not depend on the library's own order.
        /// </summary>
        static Task<string[]> PhoneList(AppHarness app) =>
            app.Phone.Run(() => ((FilesViewModel)Phone.CurrentPage.BindingContext).CurItems.Select(i => i.Name).OrderBy(n => n).ToArray());

        async Task StartFromTheLibrary(AppHarness app)
        {
            await app.Tap("tab 文件库");
            await app.Tap("toolbar send.png");
            // The Wi-Fi prompt comes first, then the one showing the server address.
            await app.Answer("需要链接Wifi", "Yes");
            await app.Answer("http://127.0.0.1:8080", "Yes");
        }

        [Fact]
        public async Task J09_TheBrowserListsMakesUploadsDownloadsRenamesAndDeletesAndThePhoneFollows()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            File.WriteAllText(PathManager.SavePathFile("note.txt"), "hi");
            Directory.CreateDirectory(PathManager.SavePathFile("docs"));
            File.WriteAllText(PathManager.SavePathFile("docs/inner.txt"), "in");
            await StartFromTheLibrary(app);

            // When opened from the library, init reports "save", whereas from a conversion it
            // reports "share".
            Assert.Contains("\"save\"", await (await Post("init")).Content.ReadAsStringAsync());
            string root = await browser.GetStringAsync("dir/root");
            Assert.Contains("\"note.txt\"", root);
            Assert.Contains("\"docs\"", root);
            // The server keeps track of the folder being browsed: after dir/docs, dir/-- goes up
            // and lists the root again.
            Assert.Contains("\"inner.txt\"", await browser.GetStringAsync("dir/docs"));
            Assert.Contains("\"note.txt\"", await browser.GetStringAsync("dir/--"));

            await Post("addFolder", ("folderName", "fromPC"));
            await (await Upload("pc.txt", "from the computer")).Content.ReadAsStringAsync();
            // Uploads reach the phone asynchronously, so the test waits until the list has four
            // entries.
            await app.Phone.WaitFor(() => ((FilesViewModel)Phone.CurrentPage.BindingContext).CurItems.Count == 4);
            Assert.Equal(new[] { "docs", "fromPC", "note.txt", "pc.txt" }, await PhoneList(app));
            Assert.Equal("from the computer", File.ReadAllText(PathManager.SavePathFile("pc.txt")));

            string notePath = PathManager.SavePathFile("note.txt");
            // The download route takes the full, escaped path in filePath.
            Assert.Equal("hi", await browser.GetStringAsync("download/note.txt?filePath=" + Uri.EscapeDataString(notePath)));
            // The rename route takes the full old path and a bare new name.
            await Post("rename", ("oldName", PathManager.SavePathFile("pc.txt")), ("newName", "renamed.txt"));
            await browser.GetStringAsync("dir/docs");
            // inner.txt is renamed to moved.txt inside docs, so the root list does not change.
            await Post("rename", ("oldName", PathManager.SavePathFile("docs/inner.txt")), ("newName", "moved.txt"));
            await browser.GetStringAsync("dir/--");
            await Post("delete", ("filePath", notePath));
            // Settle lets the phone catch up before its list is read.
            await app.Phone.Settle();
            Assert.Equal(new[] { "docs", "fromPC", "renamed.txt" }, await PhoneList(app));
            Assert.False(File.Exists(notePath));

            // leaving the page stops the server; coming back starts it again
            await app.Tap("tab 我的");
            // With the server stopped the connection is refused. On return only the Wi-Fi prompt
            // is answered before the server lists again, now with renamed.txt.
            await Assert.ThrowsAsync<HttpRequestException>(() => browser.GetStringAsync("dir/root"));
            await app.Tap("tab 文件库");
            await app.Answer("需要链接Wifi", "Yes");
            Assert.Contains("\"renamed.txt\"", await browser.GetStringAsync("dir/root"));
        }

        [Fact]
        public async Task J09_AnUploadShowsOnThePhoneAfterTheLibraryWasLeftWithNoServerRunning()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.Tap("tab 文件库");
            await app.Tap("tab 我的");
            // The library is visited and left first, so the list must still follow an upload once
            // the server is started again.
            await StartFromTheLibrary(app);

            await browser.GetStringAsync("dir/root");
            await Upload("pc.txt", "x");
            await app.Phone.WaitFor(() => ((FilesViewModel)Phone.CurrentPage.BindingContext).CurItems.Any(i => i.Name == "pc.txt"));
        }

        [Fact]
        public async Task FileServerRefusesPathsOutsideItsRootMissingFilesAndBadUploads()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            string outside = app.MakeFile("secret.txt", "secret");
            await StartFromTheLibrary(app);
            await browser.GetStringAsync("dir/root");

            // Each route answers 400 for paths outside the library root, an escaped ../ in dir, a
            // missing file, the root itself for delete, and a body that is not a multipart form.
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("dir/..%2F..")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("download/secret.txt?filePath=" + Uri.EscapeDataString(outside))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("download/none.txt?filePath=" + Uri.EscapeDataString(PathManager.SavePathFile("none.txt")))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("rename", ("oldName", outside), ("newName", "mine.txt"))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("delete", ("filePath", outside))).StatusCode);
            // Refused calls must leave the outside file and the root folder in place.
            Assert.True(File.Exists(outside));
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("delete", ("filePath", PathManager.SavePath()))).StatusCode);
            Assert.True(Directory.Exists(PathManager.SavePath()));
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsync("uploadFile", new StringContent("not a form"))).StatusCode);
            var escaping = new MultipartFormDataContent();
            // An upload named ../escaped.txt must not land in the library root's parent folder.
            escaping.Add(new StringContent("x"), "file", "../escaped.txt");
            await browser.PostAsync("uploadFile", escaping);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(PathManager.SavePath()), "escaped.txt")));
        }

        [Fact]
        public async Task J04_AFileSentFromTheComputerIsConvertedWhenDone()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();

            await app.Tap("Word转PDF");
            await app.Answer("选择文件", "电脑传送文件");
            await app.Answer("需要链接Wifi", "Yes");
            await app.Answer("http://127.0.0.1:8080", "Yes");
            Assert.Contains("\"share\"", await (await Post("init")).Content.ReadAsStringAsync());
            await browser.GetStringAsync("dir/root");
            await Upload("letter.docx", "dear");
            await Upload("memo.docx", "note");
            // The test waits for the second upload to appear, and the first must be listed too.
            await app.Phone.WaitFor(() => Screen.Current().Text.Contains("memo.docx"));
            Assert.Contains("letter.docx", (await app.Screen()).Text);

            await app.Tap("toolbar 完成");
            await app.Toast("success: 转换成功!");
            // 完成 converts what was sent, so letter.docx becomes letter.pdf with its content.
            Assert.Equal("dear", File.ReadAllText(PathManager.SavePathFile("letter.pdf")));
        }
    }
}
