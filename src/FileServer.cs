/*
 * Runs a small HTTP server on the phone so that a computer on the same Wi-Fi can browse, upload,
 * download, rename and delete files under one root folder. StartServer binds a Watson Server to
 * the address from GetLocalIp on port 8080 and serves the web pages from PathManager.WebPath, and
 * the attributed route methods answer the browser's requests. All handlers share the static
 * rootPath and curPath. DirRoute moves curPath, and AddFolder, Rename and UploadFile resolve new
 * names against it, so a listing request has to come before them. Every change on disk is reported
 * to the app through the three delegates on the main thread, and IsInside is the test each handler
 * uses to keep paths under rootPath.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WatsonWebserver;
using HttpMultipartParser;
using Newtonsoft.Json;
using FormatConvert_Mobile.ViewModels;
using Xamarin.Forms;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Collections.Specialized;
using Plugin.Connectivity.Abstractions;

namespace FormatConvert_Mobile
{
    public static class FileServer
    {
        /// <summary>
        /// The running server, or null when stopped; StartServer and StopServer both stop and
        /// dispose it before clearing the field.
        /// </summary>
        private static Server server;
        /// <summary>
        /// Every handler keeps its paths inside this folder; it is replaced on each StartServer
        /// call, and Init answers "share" when it ends with ".share", else "save".
        /// </summary>
        private static string rootPath;
        /// <summary>
        /// The folder the browser is viewing, shared by all requests, so two browsers move one
        /// common position; it stays null until DirRoute first assigns it.
        /// </summary>
        private static string curPath;

        /// <summary>
        /// The address GetLocalIp connects a socket to, to learn which of the phone's addresses
        /// faces the network; a host may point it elsewhere.
        /// </summary>
        public static string LocalIpProbe = "8.8.8.8";

        /// <summary>
        /// Each delegate is checked for null and then invoked on the main thread: Added gets the
        /// new item and the folder it went into, Removed gets the removed path and curPath, Moved
        /// gets the old and new paths.
        /// </summary>
        public static Action<FileItem,string> FileItemAddedDelegate;
        public static Action<string, string> FileItemRemovedDelegate;
        public static Action<string, string> FileItemMovedDelegate;

        /// <summary>
        /// Returns true only when a server was running and is now stopped; a second call returns
        /// false.
        /// </summary>
        public static bool StopServer()
        {
            if(server!=null)
            {
                server.Stop();
                server.Dispose();
                server = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Being async void, callers cannot await it, and start failures surface as an alert
        /// instead of an exception; an existing server is stopped first, so calling again restarts
        /// on the current address.
        /// </summary>
        public static async void StartServer(string rootPath)
        {
            FileServer.rootPath = rootPath;
            if (server != null)
            {
                server.Stop();
                server.Dispose();
                server = null;

            }
            try
            {
                // The alert only warns; the server is still started without Wi-Fi.
                if(!isWifi())
                {
                    await Shell.Current.CurrentPage.DisplayAlert("提示", "需要链接Wifi才能跟电脑互传！", "Yes");
                }
                server = new Server(GetLocalIp(), 8080, false, DefaultRoute);
                server.Start();


                // "/html/" is added as a directory route, so any file below html in the web folder
                // is served, while index.html is added as a single file.
                string webPath = PathManager.WebPath();
                server.Routes.Content.BaseDirectory = webPath;
                server.Routes.Content.Add("/html/", true);
                server.Routes.Content.Add("/html/index.html", false);

            }
            catch (Exception e)
            {
                // Errors from the Wi-Fi alert and from starting the server both end here, leaving
                // server as whatever was assigned before the throw.
                Console.WriteLine(e.ToString());
                await Shell.Current.CurrentPage.DisplayAlert("提示", "电脑互传服务启动失败！", "Yes");
                return;
            }
        }

        /// <summary>
        /// True when the connectivity plugin lists Wi-Fi among the active connection types, even if
        /// others are active too.
        /// </summary>
        public static bool isWifi()
        {
            IEnumerable<ConnectionType> types = Plugin.Connectivity.CrossConnectivity.Current.ConnectionTypes;
            ConnectionType connType = ConnectionType.WiFi;
            if (!types.Contains(connType))
            {
                return false;
            }
            return true;
        }

        public static string GetLocalIp()
        { 
            string localIP = "127.0.0.1";
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect(LocalIpProbe, 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    localIP = endPoint.Address.ToString();
                }
                return localIP;
            }catch(Exception)
            {
                return localIP;
            }
        }

        /// <summary>
        /// Answers every unmatched request with html/default.html and status 200, whatever the
        /// path; the stream is handed to Send together with the length taken from FileInfo.
        /// </summary>
        private static async Task DefaultRoute(HttpContext ctx)
        {
            string filename = Path.Combine(PathManager.WebPath(), "html/default.html");
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileInfo fi = new FileInfo(filename);
            long contentLength = fi.Length;
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentLength = contentLength;
            ctx.Response.ContentType = GetContentType(filename);

            await ctx.Response.Send(contentLength, fs);
        }

        /// <summary>
        /// Both sides are resolved to full paths and compared ordinally, so case matters; adding a
        /// separator to the base keeps a sibling such as /r/rootX out when the base is /r/root.
        /// Example: /r/root/../other resolves to /r/other and is outside, a null or empty path is
        /// always outside, and an empty baseDir means the current directory.
        /// </summary>
        private static bool IsInside(string baseDir, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            return fullPath == basePath
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        private static string GetContentType(string path)
        {
            // Used to determine how to set the content-type HTTP header
            if (String.IsNullOrEmpty(path)) return "application/octet-stream";

            // Everything from the last dot on is the extension, so "x.tar.gz" is looked up as
            // ".gz".
            int iPos = path.LastIndexOf(".");
            if (iPos >= 0)
                return MimeTypes.GetFromExtension(path.Substring(iPos));
            else
                return "application/octet-stream";
        }

        /// <summary>
        /// The file name from the URL is joined under html/imgs and must still resolve inside it;
        /// "../x" resolves one level up and gets 404, and images are sent as octet-stream.
        /// </summary>
        [ParameterRoute(HttpMethod.GET, "/imgs/{file}")]
        public static async Task ImgsRoute(HttpContext ctx)
        {
            string webPath = PathManager.WebPath();
            string fileName = ctx.Request.Url.Parameters["file"];
            string filePath = Path.Combine(webPath, "html/imgs/" + fileName);
            if (!IsInside(Path.Combine(webPath, "html/imgs"), filePath))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.Send("Not found");
                return;
            }
            long length = new FileInfo(filePath).Length;
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            ctx.Response.StatusCode = 200;
            ctx.Response.Headers["status"] = "200";
            ctx.Response.ContentType = "application/octet-stream";
            await ctx.Response.Send(length, fs);
        }

        /// <summary>
        /// "root" resets curPath to rootPath, "-" re-lists curPath, "--" goes up one level unless
        /// already at rootPath, and any other value is a folder name joined to curPath. Example
        /// with rootPath /r and curPath /r/a: "--" lists /r, and a second "--" stays at /r.
        /// </summary>
        [ParameterRoute(HttpMethod.GET, "/dir/{dir}")]
        public static async Task DirRoute(HttpContext ctx)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";

            string dirPath = ctx.Request.Url.Parameters["dir"];
           
            if (dirPath=="root")
            {
                curPath = rootPath;
                dirPath = "";
            }else if (dirPath == "-")
            {
                dirPath = "";
            }
            else if (dirPath == "--")
            {
                if(curPath!=rootPath)
                {
                    curPath = Path.GetDirectoryName(curPath);
                    dirPath = "";
                }else
                {
                    dirPath = "";
                }

                
            }
            // Decoding happens after the special values are checked, so an encoded "-" is taken as
            // a folder name; an absolute name makes Path.Combine drop curPath, which the IsInside
            // test then judges.
            dirPath = HttpUtility.UrlDecode(dirPath);
            string nextPath = Path.Combine(curPath, dirPath);
            if (!IsInside(rootPath, nextPath))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }
            // curPath only changes once the test passes; a rejected request leaves it where it
            // was.
            curPath = nextPath;


            string[] paths = Directory.GetFileSystemEntries(curPath);
            JArray arr = new JArray();

            try
            {
                foreach (string path in paths)
                {
                    FileInfo info = new FileInfo(path);
                    // Anything that is not an existing file is listed as a folder; ThumbForFile is
                    // called for files for its effect, its result is not used here.
                    bool bDir = !File.Exists(path);
                    if(!bDir)
                    {
                        ThumbManager.ThumbForFile(path);
                    }
                    
                    JObject obj = new JObject();
                    obj["fileName"] = info.Name;
                    obj["modifyTime"] = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                    obj["ext"] = bDir?"文件夹":Path.GetExtension(info.FullName).Replace(".","").ToUpper();
                    // Size in MiB with two decimals: 1572864 bytes / 1024 / 1024 = 1.5, sent as
                    // "1.50M".
                    obj["size"] = bDir ? "":(info.Length / 1024.0f / 1024.0f).ToString("F2") + "M";
                    obj["bDir"] = bDir;
                    obj["fullPath"] = info.FullName;
                    arr.Add(obj);
                }
                // The reply envelope, code 0 with an empty msg and the entries under data, is
                // built by string concatenation around the serialized array.
                await ctx.Response.Send("{\"code\":0,\"msg\":\"\",\"data\":"+JsonConvert.SerializeObject(arr)+"}");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send();
                return;
            }
            
        }

        /// <summary>
        /// Reads a form-encoded body; the folder is created only when it lies inside rootPath and
        /// does not exist yet, but the reply is 200 "{}" in every case.
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/addFolder")]
        public static async Task AddFolder(HttpContext ctx)
        {
            string fileData = ctx.Request.DataAsString();
            NameValueCollection query = HttpUtility.ParseQueryString(fileData);
            string folderName = query["folderName"];
            string folderPath = Path.Combine(curPath, folderName);

            if (IsInside(rootPath, folderPath) && !Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
                if(FileItemAddedDelegate!=null)
                {
                    FileItem fileItem = new FileItem
                    {
                        Path = folderPath,
                        Name = folderName,
                        Icon ="folder.png",
                        IsDir=true,
                        ModifyTime=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    };
                    // The callback runs later on the main thread and reads curPath at that time,
                    // which another request may have changed.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FileItemAddedDelegate(fileItem, curPath);
                    });
                }
            }
            

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            await ctx.Response.Send("{}");
        }

        [StaticRoute(HttpMethod.POST, "/init")]
        public static async Task Init(HttpContext ctx)
        {
            string fileData = ctx.Request.DataAsString();
            NameValueCollection query = HttpUtility.ParseQueryString(fileData);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            string json = "{\"root\":\"save\"}";
            // The answer depends only on rootPath, telling the page which of the two roots it is
            // browsing.
            if (rootPath.EndsWith(".share"))
            {
                json = "{\"root\":\"share\"}";
            }
            await ctx.Response.Send(json);
        }

        /// <summary>
        /// oldName is a full path used as is, while newName is joined to curPath, so the item lands
        /// in the current folder wherever it came from; if oldName names nothing, nothing moves and
        /// 200 is still sent.
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/rename")]
        public static async Task Rename(HttpContext ctx)
        {
            string fileData = ctx.Request.DataAsString();
            NameValueCollection query = HttpUtility.ParseQueryString(fileData);
            string newName = query["newName"];
            string oldName = query["oldName"];
            string newPath = Path.Combine(curPath, newName);
            string oldPath = oldName;
            if (!IsInside(rootPath, oldPath) || !IsInside(rootPath, newPath))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }
            if(Directory.Exists(oldPath))
            {
                Directory.Move(oldPath, newPath);
                if(FileItemMovedDelegate!=null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FileItemMovedDelegate(oldPath, newPath);
                    });
                }
            }else if(File.Exists(oldPath))
            {
                File.Move(oldPath, newPath);
                if (FileItemMovedDelegate != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FileItemMovedDelegate(oldPath, newPath);
                    });
                }
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            await ctx.Response.Send("{}");
        }


        [ParameterRoute(HttpMethod.GET, "/download/{filename}")]
        public static async Task Download(HttpContext ctx)
        {
            string fileName = ctx.Request.Url.Parameters["filename"];
            string url = ctx.Request.Url.RawWithQuery;
            // The query is cut out of the raw URL by removing "/download/{filename}?"; for
            // "/download/a.txt?filePath=%2Fr%2Fa.txt" this leaves "filePath=%2Fr%2Fa.txt", which
            // decodes to /r/a.txt. The file sent is chosen only by filePath.
            NameValueCollection query = HttpUtility.ParseQueryString(url.Replace("/download/"+fileName+"?",""));
            string filePath = query["filePath"];
            if (IsInside(rootPath, filePath) && File.Exists(filePath))
            {
                long length = new FileInfo(filePath).Length;
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                ctx.Response.StatusCode = 200;
                ctx.Response.Headers["status"] = "200";
                ctx.Response.ContentType = "application/octet-stream";
                await ctx.Response.Send(length, fs);
            }else
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.ContentType = "application/json";
                ctx.Response.Headers["status"] = "400";
                await ctx.Response.Send("File not exist!");
            }
        }

        [StaticRoute(HttpMethod.POST, "/delete")]
        public static async Task Delete(HttpContext ctx)
        {
            string fileData = ctx.Request.DataAsString();
            NameValueCollection query = HttpUtility.ParseQueryString(fileData);
            string filePath = query["filePath"];

            // The shared root itself is inside by IsInside, but it is never deleted.
            if (!IsInside(rootPath, filePath) || IsInside(filePath, rootPath))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }

            // A file is deleted directly, and a folder is deleted with all its contents; a path
            // that names neither still gets 200.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                if (FileItemRemovedDelegate != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FileItemRemovedDelegate(filePath,curPath);
                    });
                }
            }
            else if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
                if (FileItemRemovedDelegate != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FileItemRemovedDelegate(filePath, curPath);
                    });
                }
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            await ctx.Response.Send("{}");
        }

        /// <summary>
        /// Elements must hold exactly one URL segment, the route name itself, and the body must be
        /// a readable stream before multipart parsing.
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/uploadFile")]
        public static async Task UploadFile(HttpContext ctx)
        {
            if (ctx.Request.Url.Elements == null || ctx.Request.Url.Elements.Length != 1)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }

            if (ctx.Request.Data == null || !ctx.Request.Data.CanRead)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }

            try
            {
                var mf = MultipartFormDataParser.Parse(ctx.Request.Data);
                // The target folder is taken once, so every part and every callback use the folder
                // current when the upload started.
                string savePath = curPath;

                foreach (HttpMultipartParser.FilePart file in mf.Files)
                {
                    string path = Path.Combine(savePath, file.FileName);
                    // A part whose name resolves outside rootPath is skipped without error while
                    // the other parts are still saved.
                    if (!IsInside(rootPath, path))
                    {
                        continue;
                    }
                    

                    Stream data = file.Data;

                    Console.WriteLine(file.FileName);
                    
                    // An existing file of that name is deleted first, because CreateNew fails when
                    // the file is present.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    

                    using FileStream fs = new FileStream(path, FileMode.CreateNew);

                    data.CopyTo(fs);

                    fs.Flush();

                    // The stream is closed before ThumbForFile reads the new file, while the using
                    // declaration disposes it at the end of the iteration.
                    fs.Close();

                    if(FileItemAddedDelegate!=null)
                    {
                        FileItem fileItem = new FileItem
                        {
                            Path=path,
                            Name=file.FileName,
                            Icon=ThumbManager.ThumbForFile(path),
                            IsDir=false,
                            ModifyTime=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        };
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            FileItemAddedDelegate(fileItem,savePath);
                        });
                    }
                }

                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json";
                ctx.Response.Headers["status"] = "200";
                await ctx.Response.Send("{}");
            }
            catch (Exception e)
            {

                // A failure part-way leaves the files already written in place and answers 400
                // with an empty body.
                Console.WriteLine(e.ToString());
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send();
            }



        }
    }
}
