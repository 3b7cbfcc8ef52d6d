// Stand-in for the app's own server (User.MainUrl) and its conversion service (User.ToolUrl),
// which cannot be reached from here. It answers every call that src/User.cs makes, with the paths
// and fields User.cs sends and reads, and keeps its users, sessions, orders and tasks in memory.
// It is a plain stand-in:
// - sign-in is by device id or by a phone number and an SMS code; the SMS gateway is not
//   rebuilt, so the code is printed on the console ("code for <number>: <code>");
// - billing is not rebuilt: orders are created but their payment never completes, every payment
//   check answers unpaid, and no user is VIP unless a test's own call makes it so (MakeVip);
// - the conversion is not rebuilt (no served package converts these formats): a task hands back
//   the file uploaded for it, and for extArg "multi" a zip that holds it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;

namespace FormatConvert.StubServer
{
    /// <summary>
    /// Routes are registered in Map. Each JSON call goes through MapJson, which reads the body as a
    /// JsonObject (an empty body gives an empty one) and runs its handler under one lock. A
    /// signed-in call is matched by its X-MB-Id and X-MB-Skey headers against the sessions that
    /// SignIn creates, and SignIn also records the device's current user. A conversion goes through
    /// User/pid (one task per uid), then tool/ufbd/{pid} to attach the file, then tool/ret/ry
    /// (status 0 once a file is there), then tool/getFile/{pid}.
    /// </summary>
    public class StubServer : IAsyncDisposable
    {
        class Account
        {
            public string UserId = "";
            public string Mobile = "";
            public int Gander;
            public string NickName = "";
            public DateTime VipUntil = DateTime.MinValue;
            public bool OldPhoneVerified;
            public JsonObject Extra = new JsonObject();
        }

        class ConvertTask
        {
            public string Pid = "";
            public string ExtArg = "";
            public string Dist = "";
            public string FileName = "";
            public byte[] Upload;
        }

        readonly object gate = new object();
        readonly TextWriter output;
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        // device id -> the user signed in on it, its own device user, the phone account it last used
        readonly Dictionary<string, string> deviceUsers = new Dictionary<string, string>();
        readonly Dictionary<string, string> deviceOwnUsers = new Dictionary<string, string>();
        readonly Dictionary<string, string> deviceAccounts = new Dictionary<string, string>();
        readonly Dictionary<string, (string UserId, string Skey)> sessions = new Dictionary<string, (string, string)>();
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        readonly Dictionary<string, ConvertTask> tasksByUid = new Dictionary<string, ConvertTask>();
        readonly Dictionary<string, ConvertTask> tasksByPid = new Dictionary<string, ConvertTask>();
        readonly ConcurrentDictionary<string, byte[]> uploads = new ConcurrentDictionary<string, byte[]>();
        WebApplication app;
        int nextUserId = 10001;

        StubServer(TextWriter output)
        {
            this.output = output ?? TextWriter.Null;
        }

        public string BaseUrl { get; private set; } = "";
        public string MainUrl => BaseUrl + "Formatconvert/";
        public string ToolUrl => BaseUrl + "tool/";

        /// <summary>The app config that Index/appCfg hands out; only a test's own code changes it.</summary>
        public JsonObject Config { get; } = new JsonObject { ["newVer"] = 0, ["newMsgs"] = "", ["score"] = 0, ["dis"] = 1, ["wx"] = 1 };

        /// <summary>The payment checks received (receipts and order checks), each answered unpaid.</summary>
        public List<JsonObject> PayChecks { get; } = new List<JsonObject>();

        /// <summary>The feedback messages received, with their screenshot addresses.</summary>
        public List<JsonObject> Suggestions { get; } = new List<JsonObject>();

        /// <summary>Starts the server on 127.0.0.1; port 0 takes a free one.</summary>
        public static async Task<StubServer> StartAsync(int port = 0, TextWriter output = null)
        {
            var server = new StubServer(output);
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            // The app uploads files of up to 200 MiB.
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);
            builder.Logging.ClearProviders();
            server.app = builder.Build();
            server.Map();
            await server.app.StartAsync();
            string address = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            server.BaseUrl = address.TrimEnd('/') + "/";
            return server;
        }

        /// <summary>Returns once the host stops, as it does on Ctrl-C or SIGTERM.</summary>
        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        /// <summary>
        /// A test's own call: makes the user signed in on this device a VIP for a year. No route,
        /// argument or setting does this.
        /// </summary>
        public void MakeVip(string deviceId)
        {
            lock (gate)
                UserOfDevice(deviceId).VipUntil = DateTime.Now.AddYears(1);
        }

        /// <summary>The last SMS code sent to a number, as the phone that owns it would read it.</summary>
        public string CodeSentTo(string phone)
        {
            lock (gate)
                return codes.TryGetValue(phone, out var code) ? code : null;
        }

        void Log(string line)
        {
            lock (output)
                output.WriteLine(line);
        }

        void Map()
        {
            string main = "/Formatconvert/";
            string tool = "/tool/";
            app.MapGet(main + "Index/mainUrl", () => Json(new JsonObject { ["status"] = 1, ["main"] = MainUrl }));
            app.MapGet(main + "Index/appCfg", () => { lock (gate) return Json(new JsonObject { ["status"] = 1, ["cfg"] = Config.DeepClone() }); });
            MapJson(main + "Account/deviceLogin", DeviceLogin);
            MapJson(main + "Account/loginPhone", LoginPhone);
            MapJson(main + "Account/createAccount", CreateAccount);
            MapJson(main + "User/verify", Verify);
            MapJson(main + "User/checkPhoneNo", (ctx, args) => Status(accounts.Values.Any(a => a.Mobile == (string)args["pno"]) ? 1 : 0));
            MapJson(main + "User/bindMobile", BindMobile);
            MapJson(main + "User/changePhoneNo", ChangePhoneNo);
            MapJson(main + "User/delAccount", DelAccount);
            MapJson(main + "User/changeInfo", ChangeInfo);
            MapJson(main + "User/vipInfo", (ctx, args) => WithUser(ctx, user => new JsonObject { ["status"] = 1, ["vipInfo"] = VipInfo(user) }));
            MapJson(main + "User/payCheck", (ctx, args) =>
            {
                PayChecks.Add((JsonObject)args.DeepClone());
                return Status(0, "订单未支付");
            });
            MapJson(main + "User/wxOrderInfo", (ctx, args) => new JsonObject
            {
                ["status"] = 1, ["prepay_id"] = "wx" + Guid.NewGuid().ToString("N"), ["nonce_str"] = Guid.NewGuid().ToString("N"),
                ["timestamp"] = DateTimeOffset.Now.ToUnixTimeSeconds().ToString(), ["pay_sign"] = Guid.NewGuid().ToString("N"),
            });
            MapJson(main + "User/aliOrderInfo", (ctx, args) =>
            {
                string tradeNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Random.Shared.Next(1000, 9999);
                return new JsonObject { ["status"] = 1, ["orderInfo"] = "out_trade_no=" + tradeNo + "&product=" + (string)args["pid"], ["out_trade_no"] = tradeNo };
            });
            MapJson(main + "User/suggest", Suggest);
            MapJson(main + "User/pid", CreateTask);
            app.MapPost(main + "User/uploadFile", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var file = form.Files["file"];
                if (file == null)
                    return Json(new JsonObject { ["status"] = 0, ["msg"] = "没有文件" });
                string name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
                using (var data = new MemoryStream())
                {
                    await file.CopyToAsync(data);
                    uploads[name] = data.ToArray();
                }
                return Json(new JsonObject { ["status"] = 1, ["url"] = BaseUrl + "files/" + name });
            });
            app.MapGet("/files/{name}", (string name) => uploads.TryGetValue(name, out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound());

            app.MapPost(tool + "ufbd/{pid}", async (string pid, HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var file = form.Files["files[]"];
                if (file == null)
                    return Results.BadRequest();
                using var data = new MemoryStream();
                await file.CopyToAsync(data);
                lock (gate)
                {
                    if (!tasksByPid.TryGetValue(pid, out var task))
                        return Results.NotFound();
                    task.Upload = data.ToArray();
                    task.FileName = file.FileName;
                }
                return Results.Ok();
            });
            app.MapPost(tool + "ret/ry", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                lock (gate)
                {
                    if (tasksByPid.TryGetValue(form["pid"].ToString(), out var task) && task.Upload != null)
                        return Json(new JsonObject { ["status"] = 0, ["extArg"] = task.ExtArg });
                    return Json(new JsonObject { ["status"] = 1 });
                }
            });
            app.MapGet(tool + "getFile/{pid}", (string pid) =>
            {
                ConvertTask task;
                lock (gate)
                {
                    if (!tasksByPid.TryGetValue(pid, out task) || task.Upload == null)
                        return Results.NotFound();
                }
                if (task.ExtArg != "multi")
                    return Results.Bytes(task.Upload, "application/octet-stream");
                using var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry(task.FileName).Open())
                    entry.Write(task.Upload);
                return Results.Bytes(zip.ToArray(), "application/zip");
            });
        }

        static IResult Json(JsonObject obj) => Results.Text(obj.ToJsonString(), "application/json");

        static JsonObject Status(int status, string msg = null)
        {
            var obj = new JsonObject { ["status"] = status };
            if (msg != null)
                obj["msg"] = msg;
            return obj;
        }

        void MapJson(string path, Func<HttpContext, JsonObject, JsonObject> handler)
        {
            app.MapPost(path, async (HttpContext ctx) =>
            {
                string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var args = (string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject) ?? new JsonObject();
                lock (gate)
                    return Json(handler(ctx, args));
            });
        }

        Account UserOfDevice(string deviceId)
        {
            if (!deviceUsers.TryGetValue(deviceId, out var userId))
                throw new InvalidOperationException("no user has signed in on device " + deviceId);
            return accounts[userId];
        }

        Account NewAccount(string mobile = "")
        {
            var account = new Account { UserId = (nextUserId++).ToString(), Mobile = mobile };
            account.NickName = account.UserId;
            accounts[account.UserId] = account;
            return account;
        }

        JsonObject VipInfo(Account user)
        {
            bool vip = user.VipUntil > DateTime.Now;
            return new JsonObject
            {
                ["vip_exp"] = vip ? 1 : 0,
                ["out_time"] = (vip ? user.VipUntil : new DateTime(2000, 1, 1)).ToString("yyyy-MM-dd HH:mm:ss"),
                ["cur_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
        }

        JsonObject UserInfo(Account user)
        {
            var info = new JsonObject
            {
                ["userId"] = user.UserId, ["nickName"] = user.NickName, ["mobile"] = user.Mobile,
                ["gander"] = user.Gander, ["avatarUrl"] = BaseUrl + "files/header.jpg",
            };
            foreach (var field in user.Extra)
                info[field.Key] = field.Value?.DeepClone();
            return info;
        }

        JsonObject SignIn(Account user, string deviceId)
        {
            string id = Guid.NewGuid().ToString("N");
            string skey = Guid.NewGuid().ToString("N");
            sessions[id] = (user.UserId, skey);
            deviceUsers[deviceId] = user.UserId;
            return new JsonObject
            {
                ["status"] = 1, ["vipInfo"] = VipInfo(user), ["userInfo"] = UserInfo(user),
                ["session"] = new JsonObject { ["id"] = id, ["skey"] = skey },
            };
        }

        Account SessionUser(HttpContext ctx)
        {
            string id = ctx.Request.Headers["X-MB-Id"].ToString();
            if (sessions.TryGetValue(id, out var session) && session.Skey == ctx.Request.Headers["X-MB-Skey"].ToString()
                && accounts.TryGetValue(session.UserId, out var user))
                return user;
            return null;
        }

        JsonObject WithUser(HttpContext ctx, Func<Account, JsonObject> action)
        {
            var user = SessionUser(ctx);
            return user == null ? Status(0, "未登录") : action(user);
        }

        bool CodeMatches(string phone, string code) =>
            phone != null && code != null && codes.TryGetValue(phone, out var sent) && sent == code;

        JsonObject DeviceLogin(HttpContext ctx, JsonObject args)
        {
            string deviceId = (string)args["deviceId"];
            if (string.IsNullOrEmpty(deviceId))
                return Status(0, "缺少设备号");
            // A device keeps its own device user, whatever account it signed in to since.
            if (!deviceOwnUsers.TryGetValue(deviceId, out var userId) || !accounts.ContainsKey(userId))
                deviceOwnUsers[deviceId] = userId = NewAccount().UserId;
            return SignIn(accounts[userId], deviceId);
        }

        JsonObject LoginPhone(HttpContext ctx, JsonObject args)
        {
            string deviceId = (string)args["deviceId"] ?? "";
            string phone = (string)args["pno"];
            string code = (string)args["cd"];
            Account user;
            if (code == null)
            {
                // Without a code only the account this device last used signs in again.
                if (!deviceAccounts.TryGetValue(deviceId, out var userId) || !accounts.TryGetValue(userId, out user))
                    return Status(0, "请用验证码登录");
            }
            else
            {
                user = accounts.Values.FirstOrDefault(a => a.Mobile == phone);
                if (user == null)
                    return Status(0, "帐号不存在");
                if (!CodeMatches(phone, code))
                    return Status(0, "验证码错误");
                codes.Remove(phone);
            }
            deviceAccounts[deviceId] = user.UserId;
            return SignIn(user, deviceId);
        }

        JsonObject CreateAccount(HttpContext ctx, JsonObject args)
        {
            string deviceId = (string)args["deviceId"] ?? "";
            string phone = (string)args["pno"];
            if (string.IsNullOrEmpty(phone) || accounts.Values.Any(a => a.Mobile == phone))
                return Status(0, "手机号已注册");
            if (!CodeMatches(phone, (string)args["cd"]))
                return Status(0, "验证码错误");
            codes.Remove(phone);
            var user = NewAccount(phone);
            deviceAccounts[deviceId] = user.UserId;
            return SignIn(user, deviceId);
        }

        JsonObject Verify(HttpContext ctx, JsonObject args)
        {
            string phone = (string)args["pno"];
            if (string.IsNullOrEmpty(phone) || phone.Length < 5 || !phone.All(char.IsDigit))
                return Status(0, "手机号格式错误");
            if ((bool?)args["csf"] == true && SessionUser(ctx)?.Mobile != phone)
                return Status(0, "不是本帐号绑定的手机号");
            string code = Random.Shared.Next(100000, 1000000).ToString();
            codes[phone] = code;
            Log($"code for {phone}: {code}");
            return Status(1);
        }

        JsonObject BindMobile(HttpContext ctx, JsonObject args) => WithUser(ctx, user =>
        {
            string phone = (string)args["pno"];
            if (!string.IsNullOrEmpty(user.Mobile))
                return Status(0, "已绑定手机号");
            if (accounts.Values.Any(a => a.Mobile == phone))
                return Status(0, "手机号已被使用");
            if (!CodeMatches(phone, (string)args["cd"]))
                return Status(0, "验证码错误");
            codes.Remove(phone);
            user.Mobile = phone;
            deviceAccounts[(string)args["did"] ?? ""] = user.UserId;
            return Status(1);
        });

        JsonObject ChangePhoneNo(HttpContext ctx, JsonObject args) => WithUser(ctx, user =>
        {
            string phone = (string)args["pno"];
            if (!CodeMatches(phone, (string)args["cd"]))
                return Status(0, "验证码错误");
            if ((int?)args["step"] == 0)
            {
                if (phone != user.Mobile)
                    return Status(0, "不是本帐号绑定的手机号");
                codes.Remove(phone);
                user.OldPhoneVerified = true;
                return Status(1);
            }
            if (!user.OldPhoneVerified)
                return Status(0, "请先验证原手机号");
            if (accounts.Values.Any(a => a.Mobile == phone))
                return Status(0, "手机号已被使用");
            codes.Remove(phone);
            user.Mobile = phone;
            user.OldPhoneVerified = false;
            return Status(1);
        });

        JsonObject DelAccount(HttpContext ctx, JsonObject args) => WithUser(ctx, user =>
        {
            accounts.Remove(user.UserId);
            foreach (var id in sessions.Where(s => s.Value.UserId == user.UserId).Select(s => s.Key).ToList())
                sessions.Remove(id);
            return Status(1);
        });

        JsonObject ChangeInfo(HttpContext ctx, JsonObject args) => WithUser(ctx, user =>
        {
            string key = (string)args["argName"];
            if (string.IsNullOrEmpty(key) || !args.ContainsKey(key))
                return Status(0, "缺少参数");
            var value = args[key];
            if (key == "nickName")
                user.NickName = (string)value;
            else if (key == "gander")
                user.Gander = (int)value;
            else if (key != "userId" && key != "mobile")
                user.Extra[key] = value?.DeepClone();
            else
                return Status(0, "不能修改");
            return Status(1);
        });

        JsonObject Suggest(HttpContext ctx, JsonObject args)
        {
            string msg = (string)args["msg"];
            if (string.IsNullOrWhiteSpace(msg))
                return Status(0, "内容为空");
            Suggestions.Add((JsonObject)args.DeepClone());
            Log("suggestion: " + msg + " " + (args["imgs"]?.ToJsonString() ?? "[]"));
            return Status(1);
        }

        JsonObject CreateTask(HttpContext ctx, JsonObject args) => WithUser(ctx, user =>
        {
            string uid = (string)args["uid"];
            if (string.IsNullOrEmpty(uid))
                return Status(0, "缺少参数");
            if (!tasksByUid.TryGetValue(uid, out var task))
            {
                task = new ConvertTask { Pid = Guid.NewGuid().ToString("N"), ExtArg = (string)args["extArg"] ?? "", Dist = (string)args["dist"] ?? "" };
                tasksByUid[uid] = task;
                tasksByPid[task.Pid] = task;
            }
            return new JsonObject { ["status"] = 1, ["pid"] = task.Pid, ["statusCode"] = task.Upload != null ? 2 : 0 };
        });
    }
}
