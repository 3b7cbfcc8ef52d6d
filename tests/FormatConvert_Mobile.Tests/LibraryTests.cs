/*
 * These tests cover the 文件库 tab: default and chosen sort orders, search, folder navigation, making
 * folders and previews. They also cover the action sheet's convert, share, move, rename and
 * delete, the VIP gate with a conversion that resumes once the user is VIP, and files shared into
 * the app from elsewhere. StartInTheLibrary seeds three entries with staggered times so the
 * newest-first default order is known. Names reads the current page's CurItems through dynamic, so
 * it serves both the library page and the shared-files page.
 */
using FormatConvert_Mobile;
using FormatConvert_Mobile.ViewModels;

namespace FormatConvert_Mobile.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// This returns null when CurItems is not a sequence of FileItem, and a binding context
        /// without CurItems at all throws from the dynamic binding.
        /// </summary>
        static Task<string[]> Names(AppHarness app) =>
            app.Phone.Run(() => ((dynamic)Phone.CurrentPage.BindingContext).CurItems is IEnumerable<FileItem> items ? items.Select(i => i.Name).ToArray() : null);

        static async Task<AppHarness> StartInTheLibrary(bool vip = false)
        {
            var app = await AppHarness.StartAsync();
            await app.SignedIn();
            if (vip)
                await app.MakeVip();
            File.WriteAllText(PathManager.SavePathFile("b.txt"), "b");
            // Times are set back 3, 2 and 1 hours for b.txt, files and a.pdf, so newest first
            // gives a.pdf, files, b.txt.
            File.SetLastWriteTime(PathManager.SavePathFile("b.txt"), DateTime.Now.AddHours(-3));
            Directory.CreateDirectory(PathManager.SavePathFile("files"));
            File.WriteAllText(PathManager.SavePathFile("files/inner.docx"), "in");
            // The folder's time is set after inner.docx is written, because adding an entry
            // updates a directory's write time.
            Directory.SetLastWriteTime(PathManager.SavePathFile("files"), DateTime.Now.AddHours(-2));
            File.WriteAllText(PathManager.SavePathFile("a.pdf"), "%PDF");
            File.SetLastWriteTime(PathManager.SavePathFile("a.pdf"), DateTime.Now.AddHours(-1));
            await app.Tap("tab 文件库");
            return app;
        }

        [Fact]
        public async Task J07_TheLibraryListsSortsSearchesOpensFoldersMakesFoldersAndPreviews()
        {
            await using var app = await StartInTheLibrary();
            Assert.StartsWith("== 我的文件库 ==", (await app.Screen()).Text);
            Assert.Equal(new[] { "a.pdf", "files", "b.txt" }, await Names(app));
            // 名称 sorts by name (a.pdf, b.txt, files), while 类型 puts the folder first.
            await app.Tap("名称");
            Assert.Equal(new[] { "a.pdf", "b.txt", "files" }, await Names(app));
            await app.Tap("类型");
            Assert.Equal(new[] { "files", "a.pdf", "b.txt" }, await Names(app));

            // "B.T" still finds b.txt, so the search ignores case. Tapping search again clears it
            // and the 类型 order comes back.
            await app.Type("search", "B.T");
            Assert.Equal(new[] { "b.txt" }, await Names(app));
            await app.Tap("search");
            Assert.Equal(new[] { "files", "a.pdf", "b.txt" }, await Names(app));

            await app.Tap("files");
            Assert.StartsWith("== /files ==", (await app.Screen()).Text);
            Assert.Equal(new[] { "inner.docx" }, await Names(app));
            await app.Tap("button parent.png");
            // The parent button returns to the root's three entries.
            Assert.Equal(3, (await Names(app)).Length);

            await app.Tap("button new_folder.png");
            await app.Answer("输入新建文件夹名称", "new");
            Assert.True(Directory.Exists(PathManager.SavePathFile("new")));
            // The new folder is listed first. A second folder named files is refused, and the
            // count stays at four.
            Assert.Equal("new", (await Names(app))[0]);
            await app.Tap("button new_folder.png");
            await app.Answer("输入新建文件夹名称", "files");
            await app.Toast("error: 文件夹已存在!");
            Assert.Equal(4, (await Names(app)).Length);

            await app.Tap("b.txt");
            // Previewing b.txt passes only the current folder's files, a.pdf and b.txt, leaving
            // out the folders, and starts at b.txt's index 1.
            Assert.Equal(new[] { PathManager.SavePathFile("a.pdf"), PathManager.SavePathFile("b.txt") }, app.Phone.Ext.LastPreview.Images);
            Assert.Equal(1, app.Phone.Ext.LastPreview.StartIndex);
        }

        [Fact]
        public async Task J08_AnItemIsConvertedSharedMovedRenamedAndDeleted()
        {
            await using var app = await StartInTheLibrary(vip: true);
            File.WriteAllText(PathManager.SavePathFile("model.gltf"), "{}");
            // model.gltf is used for the 3D format choice below, and the folder files/b.txt is set
            // up for the failing move.
            Directory.CreateDirectory(PathManager.SavePathFile("files/b.txt"));

            await app.Tap("b.txt", 1);
            await app.Answer("sheet", "转换格式");
            // A .txt is offered conversion to pdf only, and b.pdf must hold b.txt's content.
            await app.Answer("是否转换为pdf文档", "转换");
            await app.Toast("success: 转换成功!");
            Assert.Equal("b", File.ReadAllText(PathManager.SavePathFile("b.pdf")));

            await app.Tap("a.pdf", 1);
            await app.Answer("sheet", "分享");
            // The share sheet shows the file's name and full path.
            await app.Answer("[share sheet] a.pdf: " + PathManager.SavePathFile("a.pdf"), "OK");

            await app.Tap("a.pdf", 1);
            await app.Answer("sheet", "移动");
            await app.Tap("files");
            Assert.StartsWith("== /files ==", (await app.Screen()).Text);
            await app.Tap("toolbar 移动");
            // After the move, a.pdf is in files and is no longer listed.
            await app.Toast("success: 移动成功");
            Assert.True(File.Exists(PathManager.SavePathFile("files/a.pdf")));
            Assert.DoesNotContain("a.pdf", await Names(app));

            // a folder of the file's name is in the way
            await app.Tap("b.txt", 1);
            await app.Answer("sheet", "移动");
            await app.Tap("files");
            await app.Tap("toolbar 移动");
            // The move fails with an error, and b.txt stays at the root.
            await app.Toast("error: 移动失败");
            Assert.True(File.Exists(PathManager.SavePathFile("b.txt")));

            await app.Tap("model.gltf", 1);
            await app.Answer("sheet", "转换格式");
            await app.Answer("选择转换格式", "取消");
            // Cancelling the 3D format choice from the sheet also starts nothing.
            Assert.DoesNotContain("处理中...", (await app.Screen()).Text);

            // the next move goes up out of "files" onto a name that is there already
            File.WriteAllText(PathManager.SavePathFile("inner.docx"), "new");
            await app.Tap("files");
            await app.Tap("inner.docx", 1);
            await app.Answer("sheet", "移动");
            await app.Tap("返回上级目录(../)");
            await app.Tap("toolbar 移动");
            await app.Answer("新目录已存在同名文件，是否覆盖", "覆盖");
            // 覆盖 replaces the root's inner.docx ("new") with the moved one ("in") and leaves
            // nothing in files.
            Assert.Equal("in", File.ReadAllText(PathManager.SavePathFile("inner.docx")));
            Assert.False(File.Exists(PathManager.SavePathFile("files/inner.docx")));

            await app.Tap("b.txt", 1);
            await app.Answer("sheet", "重命名");
            // The prompt offers the name without its extension. This answer leaves b.txt as it
            // was, while "c" becomes c.txt with the extension kept.
            await app.Answer("输入新名称 [b]", "\"\"");
            Assert.True(File.Exists(PathManager.SavePathFile("b.txt")));
            await app.Tap("b.txt", 1);
            await app.Answer("sheet", "重命名");
            await app.Answer("输入新名称 [b]", "c");
            Assert.True(File.Exists(PathManager.SavePathFile("c.txt")));
            Assert.Contains("c.txt", await Names(app));

            await app.Tap("c.txt", 1);
            await app.Answer("sheet", "删除");
            // 删除 deletes at once with no confirmation asked, and the list drops the file.
            Assert.False(File.Exists(PathManager.SavePathFile("c.txt")));
            Assert.DoesNotContain("c.txt", await Names(app));
        }

        [Fact]
        public async Task J08_WithoutVipTheStoreOpensAndTheConversionGoesOnOnceTheUserIsVip()
        {
            await using var app = await StartInTheLibrary();

            await app.Tap("a.pdf", 1);
            await app.Answer("sheet", "转换格式");
            await app.Answer("选择转换类型", "docx");
            // 升级VIP opens the store. Closing it without VIP and waiting 1.5 s must leave no
            // a.docx, so the conversion is not carried on.
            await app.Answer("VIP用户可以转换", "升级VIP");
            await app.Tap("button 关闭");
            await Task.Delay(1500);
            Assert.False(File.Exists(PathManager.SavePathFile("a.docx")));

            await app.Tap("a.pdf", 1);
            await app.Answer("sheet", "转换格式");
            await app.Answer("选择转换类型", "docx");
            await app.Answer("VIP用户可以转换", "升级VIP");
            await app.MakeVip();
            // Becoming VIP before closing the store lets the same conversion go on once the store
            // is closed.
            await app.Tap("button 关闭");
            await app.Toast("success: 转换成功!");
            Assert.True(File.Exists(PathManager.SavePathFile("a.docx")));
        }

        [Fact]
        public async Task J10_AFileSharedIntoTheAppIsListedAndConverted()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            await app.MakeVip();

            await app.Phone.ShareIntoApp(app.MakeFile("shared.docx", "from another app"));
            await app.Phone.WaitFor(() => Screen.Current().Text.Contains("shared.docx"));
            // A shared file opens the 共享的文件 page, and its 转换 button converts the .docx to pdf.
            Assert.StartsWith("== 共享的文件 ==", (await app.Screen()).Text);
            await app.Tap("button 转换");
            await app.Answer("是否转换为pdf文档", "转换");

            await app.Toast("success: 转换成功!");
            Assert.Equal("from another app", File.ReadAllText(PathManager.SavePathFile("shared.pdf")));

            await app.Phone.ShareIntoApp(app.MakeFile("page.pdf", "%PDF"));
            await app.Phone.WaitFor(() => Screen.Current().Text.Contains("page.pdf"));
            await app.Tap("page.pdf", 1);
            // Tapping a shared PDF offers a type choice. The html output is waited for as a file,
            // since no toast is checked.
            await app.Answer("选择转换类型", "html");
            await app.Phone.WaitFor(() => File.Exists(PathManager.SavePathFile("page.html")));
        }
    }
}
