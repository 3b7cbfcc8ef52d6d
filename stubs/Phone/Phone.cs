// The stand-in phone: sets up the Xamarin.Forms platform part and the device services, starts
// App on its main thread and "shows" pages the way a platform renderer would: the current Shell
// page is created and sent appearing (pushed and modal pages too, popups on top of them), and
// shown pages are platform-enabled so that their dialogs reach the phone. Dialogs and device
// pickers become Requests that the user (the console, or a test) answers.
using System.Collections.Concurrent;
using FormatConvert_Mobile;
using Plugin.Toast.Abstractions;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormatConvert.Phone
{
    public class PhoneSettings
    {
        /// <summary>The stand-in server: User.MainUrl and User.ToolUrl are set below it.</summary>
        public string Server { get; set; } = "http://127.0.0.1:5080/";
        /// <summary>The phone's data folder (Xamarin.Essentials FileSystem).</summary>
        public string DataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".formatconvert-phone");
        /// <summary>Device.RuntimePlatform: "Android" or "iOS".</summary>
        public string Platform { get; set; } = Device.Android;
        /// <summary>What the phone's clipboard holds.</summary>
        public string Clipboard { get; set; } = "";

        /// <summary>Reads --server=, --data=, --platform=, --clipboard= or PHONE_SERVER, PHONE_DATA, PHONE_PLATFORM, PHONE_CLIPBOARD.</summary>
        public static PhoneSettings From(string[] args)
        {
            var settings = new PhoneSettings();
            string Get(string name, string fallback) =>
                args.Where(a => a.StartsWith("--" + name + "=")).Select(a => a.Substring(name.Length + 3)).LastOrDefault()
                ?? Environment.GetEnvironmentVariable("PHONE_" + name.ToUpperInvariant()) ?? fallback;
            settings.Server = Get("server", settings.Server);
            settings.DataDir = Get("data", settings.DataDir);
            settings.Platform = Get("platform", settings.Platform);
            settings.Clipboard = Get("clipboard", settings.Clipboard);
            return settings;
        }
    }

    /// <summary>A question the phone puts to its user: a dialog, an action sheet, a prompt or a picker.</summary>
    public class Request
    {
        readonly Action<string> answer;

        public Request(string kind, string title, string message, IEnumerable<string> options, Action<string> answer)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Options = options.Where(o => !string.IsNullOrEmpty(o)).ToList();
            this.answer = answer;
        }

        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Options { get; }
        internal Phone Phone { get; set; }

        /// <summary>Answers with an option's text or number, or with the text typed.</summary>
        public Task Answer(string text) => Phone.Answer(this, text);

        internal void Deliver(string text)
        {
            if (int.TryParse(text, out int n) && n >= 1 && n <= Options.Count && Kind != "prompt")
                text = Options[n - 1];
            answer(text);
        }

        public override string ToString()
        {
            var line = $"[{Kind}] {Title} {Message}".TrimEnd();
            for (int i = 0; i < Options.Count; i++)
                line += $"  ({i + 1}) {Options[i]}";
            return line;
        }
    }

    public class Phone
    {
        static Phone current;
        readonly ConcurrentQueue<Request> requests = new ConcurrentQueue<Request>();
        Page shown;

        Phone(PhoneSettings settings)
        {
            Settings = settings;
            Loop = new MainLoop { AfterEach = SyncShown };
            Ext = new PhoneExtService(this);
        }

        public PhoneSettings Settings { get; }
        public MainLoop Loop { get; }
        public PhoneExtService Ext { get; }
        public ConcurrentQueue<string> Toasts { get; } = new ConcurrentQueue<string>();
        public StatusBar StatusBar { get; } = new StatusBar();

        public Request PendingRequest => requests.TryPeek(out var request) ? request : null;

        public static async Task<Phone> StartAsync(PhoneSettings settings)
        {
            current?.Stop();
            var phone = current = new Phone(settings);
            Environment.SetEnvironmentVariable("PHONE_DATA", settings.DataDir);
            string server = settings.Server.TrimEnd('/') + "/";
            User.MainUrl = server + "Formatconvert/";
            User.ToolUrl = server + "tool/";
            // The computer that talks to the phone's web server is this machine.
            FileServer.LocalIpProbe = "127.0.0.1";

            Device.PlatformServices = new PlatformServices(phone.Loop, settings.Platform);
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IExtService>(phone.Ext);
            DependencyService.RegisterSingleton<IStatusBarPlatformSpecific>(phone.StatusBar);
            DependencyService.RegisterSingleton<IToastPopUp>(new Toast(phone));
            phone.SubscribeDialogs();

            await phone.Loop.Invoke(() =>
            {
                Application.Current = new App();
                phone.SyncShown();
            });
            return phone;
        }

        void Stop()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            while (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync(false);
        }

        void SubscribeDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) =>
                Add(new Request("alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }, text => a.SetResult(a.Accept != null && text == a.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) =>
            {
                var options = (a.Buttons ?? new string[0]).Append(a.Destruction).Append(a.Cancel).Where(o => !string.IsNullOrEmpty(o)).ToList();
                Add(new Request("sheet", a.Title, null, options, text => a.SetResult(options.Contains(text) ? text : a.Cancel)));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, a) =>
                Add(new Request("prompt", a.Title, (a.Message + (string.IsNullOrEmpty(a.InitialValue) ? "" : $" [{a.InitialValue}]")).Trim(), new[] { a.Accept, a.Cancel },
                    text => a.SetResult(text == a.Cancel ? null : text == "" ? a.InitialValue ?? "" : text == "\"\"" ? "" : text))));
        }

        /// <summary>Puts a question to the user; completes with the answer.</summary>
        public Task<string> Ask(string kind, string title, string message, params string[] options)
        {
            var done = new TaskCompletionSource<string>();
            Add(new Request(kind, title, message, options, text => done.TrySetResult(text)));
            return done.Task;
        }

        void Add(Request request)
        {
            request.Phone = this;
            requests.Enqueue(request);
        }

        internal Task Answer(Request request, string text) => Loop.Invoke(() =>
        {
            if (!requests.TryPeek(out var first) || first != request)
                throw new InvalidOperationException("that request is not the one waiting for an answer");
            requests.TryDequeue(out _);
            request.Deliver(text);
        });

        /// <summary>Waits for the next request, for at most the given time.</summary>
        public async Task<Request> NextRequest(double seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (PendingRequest is Request request)
                    return request;
                await Task.Delay(20);
            }
            throw new TimeoutException("no request came");
        }

        /// <summary>Waits until the main thread has had nothing to do for a while, or a request waits.</summary>
        public async Task Settle(double maxSeconds = 10, double idleSeconds = 0.3)
        {
            var until = DateTime.Now.AddSeconds(maxSeconds);
            while (DateTime.Now < until && PendingRequest == null && !Loop.IsIdleFor(TimeSpan.FromSeconds(idleSeconds)))
                await Task.Delay(20);
        }

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public async Task WaitFor(Func<bool> condition, double seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!await Loop.Invoke(() => Task.FromResult(condition())))
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("the phone never got there");
                await Task.Delay(50);
            }
        }

        public Task Run(Action action) => Loop.Invoke(action);
        public Task Run(Func<Task> action) => Loop.Invoke(action);
        public Task<T> Run<T>(Func<T> func) => Loop.Invoke(() => Task.FromResult(func()));

        public static Shell Shell => Application.Current?.MainPage as Shell;

        /// <summary>The page on top, below any popup: a modal page, else the Shell's current page.</summary>
        public static Page CurrentPage
        {
            get
            {
                var shell = Shell;
                if (shell == null)
                    return null;
                var modals = shell.Navigation.ModalStack;
                return modals.Count > 0 ? modals[modals.Count - 1] : shell.CurrentPage;
            }
        }

        /// <summary>What a renderer does after each step: creates and shows the current page.</summary>
        void SyncShown()
        {
            var shell = Shell;
            if (shell == null)
                return;
            shell.IsPlatformEnabled = true;
            if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                content.GetOrCreateContent();
            var top = CurrentPage;
            if (top == shown)
                return;
            var old = shown;
            shown = top;
            old?.SendDisappearing();
            if (top != null)
            {
                top.IsPlatformEnabled = true;
                top.SendAppearing();
            }
        }

        /// <summary>What the phone's share extension does: the file goes to the app's share folder, and ShareFilesPage opens.</summary>
        public Task ShareIntoApp(string file) => Run(async () =>
        {
            File.Copy(file, PathManager.SharePathFile(Path.GetFileName(file)), true);
            await Shell.Navigation.PushAsync(new FormatConvert_Mobile.Views.ShareFilesPage());
        });

        public Task Back() => Run(async () =>
        {
            var shell = Shell;
            if (shell.Navigation.ModalStack.Count > 0)
                await shell.Navigation.PopModalAsync();
            else if (shell.CurrentItem.CurrentItem.Navigation.NavigationStack.Count > 1)
                await shell.Navigation.PopAsync();
        });
    }
}
