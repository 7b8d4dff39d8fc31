/*
 * Exercises the community config dialog and the cursor library against a separate server process
 * that ServerFixture starts once for the whole class; each test reaches it through server.Url.
 * ServerFixture takes a free loopback port by binding a listener to port 0 and starts the server
 * executable under mono with that port. It then blocks on one line of the server's standard output
 * before any test runs. Each test instance adds its own random eight-character tag to user names
 * and titles, so tests sharing the one server don't collide on logins or search results. Helpers
 * fill the dialog's private text boxes through Kit reflection and pump events until the private
 * busy flag clears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RustColor.Tests
{
    /// <summary>
    /// The community server stand-in, started on a free loopback port for the class.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Base address with no trailing slash, built from the probed port; tests copy it into
        /// CommunitySession.Url before opening a dialog.
        /// </summary>
        internal readonly string Url;
        readonly Process process;
        public ServerFixture()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the server
            // process can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommunityServer.exe");
            // UseShellExecute must be false for RedirectStandardOutput to work; the quotes keep a
            // base directory with spaces as one argument, and the port follows as the second
            // argument.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the server's first output line, used as its ready signal; without this
            // wait the first request could reach a port nothing listens on yet.
            process.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port;
        }
        /// <summary>
        /// Waits for exit after Kill, so disposal returns only once the process is gone.
        /// </summary>
        public void Dispose() { process.Kill(); process.WaitForExit(); }
    }

    public class CommunityTests : Kit, IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        /// <summary>
        /// First eight hex digits of a new GUID; the "N" format has no hyphens. xUnit builds a new
        /// class instance for each test, so each test gets its own tag.
        /// </summary>
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        public CommunityTests(ServerFixture server) { this.server = server; }

        /// <summary>
        /// Points the session at the test server before the dialog is built. Without values it
        /// passes eight defaults (100, 100, 100, 0, then four 100s), and without load a callback
        /// that does nothing. Show plus one DoEvents lets the dialog's first queued work run.
        /// </summary>
        CommunityDialog Open(CommunitySession s, int[] values = null, Action<int[]> load = null)
        {
            s.Url = server.Url;
            var d = new CommunityDialog(new Palette(false), s, values ?? new[] { 100, 100, 100, 0, 100, 100, 100, 100 }, load ?? delegate { });
            d.Show(); Application.DoEvents(); return d;
        }
        /// <summary>
        /// Clicks a button by its text, then pumps until the private busy field is false, so the
        /// request and its status update are done before the caller asserts. Pump fails the test
        /// after five seconds.
        /// </summary>
        static void Click(Form d, string text) { Button(d, text).PerformClick(); Pump(() => !Get<bool>(d, "busy")); }
        static void Auth(CommunityDialog d, string name, string password, string button)
        {
            Get<TextBox>(d, "user").Text = name; Get<TextBox>(d, "password").Text = password; Click(d, button);
        }
        static void Publish(CommunityDialog d, string title)
        {
            Get<TextBox>(d, "title").Text = title; Get<TextBox>(d, "desc").Text = "desc of " + title; Click(d, "Опубликовать");
        }
        /// <summary>
        /// The search button text differs between the config dialog and the cursor library, hence
        /// the parameter.
        /// </summary>
        static void Search(Form d, string q, string button = "Поиск / обновить") { Get<TextBox>(d, "search").Text = q; Click(d, button); }
        /// <summary>
        /// Modal finds the message box opened by trigger from a timer tick inside its modal loop,
        /// and this presses its Yes button.
        /// </summary>
        static void Confirm(Action trigger) { Modal(trigger, box => All(box).OfType<Button>().First(b => b.Text == "Yes").PerformClick()); }

        [Fact]
        public void ConnectChecksTheAddressAndSwitchesServer()
        {
            var s = new CommunitySession();
            using (var d = Open(s))
            {
                // Stale values are set after opening, so the test can show that a good connect
                // replaces the URL and clears the token.
                s.Url = "https://old.example"; s.Token = "t"; s.User = "old";
                // Plain HTTP to a host that isn't local must be refused with a status message and
                // no switch.
                Get<TextBox>(d, "url").Text = "http://example.com";
                Click(d, "Подключить");
                Assert.Equal("Используйте HTTPS или HTTP на localhost.", StatusOf(d));
                // The trailing slash is added on purpose; the stored Url is expected without it.
                Get<TextBox>(d, "url").Text = server.Url + "/";
                Click(d, "Подключить");
                Assert.Equal(server.Url, s.Url);
                Assert.Equal("", s.Token);
                Assert.StartsWith("Конфигов: ", StatusOf(d));
            }
            // A fresh session reads back the new URL, so connecting keeps it beyond this dialog.
            Assert.Equal(server.Url, new CommunitySession().Url);
        }

        [Fact]
        public void RegisterLoginAndLogout()
        {
            var s = new CommunitySession();
            using (var d = Open(s))
            {
                Auth(d, "ann" + tag, "pw", "Регистрация");
                Assert.Equal("Профиль  /  @ann" + tag, Get<Label>(d, "profile").Text);
                Click(d, "Выход");
                Assert.Equal("Вы вышли из профиля.", StatusOf(d));
                Assert.Equal("", s.Token);
                // A wrong password and a second registration of a taken login each end in their
                // own status text, without signing in.
                Auth(d, "ann" + tag, "wrong", "Вход");
                Assert.Equal("Неверный логин или пароль.", StatusOf(d));
                Auth(d, "ann" + tag, "x", "Регистрация");
                Assert.Equal("Такой логин уже занят.", StatusOf(d));
                Auth(d, "ann" + tag, "pw", "Вход");
                Assert.Equal("Вход выполнен.", StatusOf(d));
                Assert.NotEqual("", s.Token);
            }
        }

        [Fact]
        public void SearchFiltersConfigsAndShowsDetails()
        {
            using (var d = Open(new CommunitySession()))
            {
                Auth(d, "bob" + tag, "pw", "Регистрация");
                Publish(d, "Alpha " + tag); Publish(d, "Beta " + tag);
                // The tag alone matches both titles; the later publish is expected first in the
                // list.
                Search(d, tag);
                var list = Get<ListBox>(d, "list");
                Assert.Equal(new[] { "Beta " + tag, "Alpha " + tag }, list.Items.Cast<ConfigItem>().Select(c => c.title));
                // The upper-cased query still finds Alpha, so matching ignores case, and Beta
                // drops out.
                Search(d, "ALPHA " + tag.ToUpperInvariant());
                Assert.Single(list.Items);
                list.SelectedIndex = 0;
                // The details box is modal and its caption must be the config title.
                Modal(() => Button(d, "Подробнее").PerformClick(), box => { Assert.Equal("Alpha " + tag, box.Text); box.Close(); });
            }
        }

        [Fact]
        public void PublishNeedsSignInAndTakesCheckedValuesFromAFile()
        {
            using (var d = Open(new CommunitySession()))
            {
                Button(d, "Опубликовать").PerformClick();
                Assert.Equal("Сначала войдите в профиль.", StatusOf(d));
                string big = Path.Combine(Folder, "big.txt"), wrong = Path.Combine(Folder, "wrong.txt"), good = Path.Combine(Folder, "good.json");
                // 8193 bytes is one byte over 8 KiB, so the file is refused on size.
                File.WriteAllText(big, new string('1', 8193));
                ChooseFile(() => Button(d, "Из файла").PerformClick(), big);
                Assert.Equal("Файл слишком большой.", StatusOf(d));
                // The last value, 200, is outside its slot's range; the Validate test below shows
                // 151 already fails there.
                File.WriteAllText(wrong, "100,100,100,0,100,100,100,200");
                ChooseFile(() => Button(d, "Из файла").PerformClick(), wrong);
                Assert.Equal("Значение вне допустимого диапазона.", StatusOf(d));
                // A JSON array is accepted as well as the comma form, and the status lists the
                // values that will be published instead of the dialog's own.
                File.WriteAllText(good, "[110,100,100,0,100,100,100,120]");
                ChooseFile(() => Button(d, "Из файла").PerformClick(), good);
                Assert.Equal("Конфиг из файла готов к публикации: 110, 100, 100, 0, 100, 100, 100, 120", StatusOf(d));
                Auth(d, "cid" + tag, "pw", "Регистрация");
                Publish(d, "File " + tag);
                Search(d, "File " + tag);
                // The published config carries the file's values, not the defaults passed by Open.
                Assert.Equal(new[] { 110, 100, 100, 0, 100, 100, 100, 120 }, Get<ListBox>(d, "list").Items.Cast<ConfigItem>().Single().values);
                string export = Path.Combine(Folder, "export.json");
                ChooseFile(() => Button(d, "Экспорт").PerformClick(), export);
                // Export writes compact JSON with no spaces.
                Assert.Equal("[110,100,100,0,100,100,100,120]", File.ReadAllText(export));
            }
        }

        [Fact]
        public void OnlyTheAuthorDeletesAConfig()
        {
            using (var d = Open(new CommunitySession()))
            {
                Auth(d, "dan" + tag, "pw", "Регистрация"); Publish(d, "Mine " + tag);
                // A second account then tries to delete the first user's config.
                Click(d, "Выход"); Auth(d, "eve" + tag, "pw", "Регистрация");
                Search(d, "Mine " + tag); Get<ListBox>(d, "list").SelectedIndex = 0;
                // Confirm returns when the Yes box closes, but the delete request can still be
                // running, hence the extra wait on busy.
                Confirm(() => Button(d, "Удалить свой конфиг").PerformClick()); Pump(() => !Get<bool>(d, "busy"));
                Assert.Equal("Удалять можно только свои публикации.", StatusOf(d));
                Click(d, "Выход"); Auth(d, "dan" + tag, "pw", "Вход");
                Search(d, "Mine " + tag); Get<ListBox>(d, "list").SelectedIndex = 0;
                Confirm(() => Button(d, "Удалить свой конфиг").PerformClick());
                // There is no busy wait after the author's delete; the refreshed count reaching 0
                // is the finish signal.
                Pump(() => StatusOf(d) == "Конфигов: 0");
            }
        }

        [Fact]
        public void LoadingASelectedConfigFillsTheMainWindowWithLiveModeOff()
        {
            // Publishes custom values from a short-lived dialog, which the using disposes before
            // the main window opens.
            using (var d = Open(new CommunitySession(), new[] { 120, 105, 95, 5, 100, 100, 100, 110 })) { Auth(d, "fay" + tag, "pw", "Регистрация"); Publish(d, "Load " + tag); }
            WithMain(f =>
            {
                // Turns live mode on first, so the later assertion shows that loading switches it
                // off.
                Button(f, "○   Автоприменение выключено").PerformClick();
                // The main form keeps its own session in a private field, pointed here at the test
                // server.
                Get<CommunitySession>(f, "community").Url = server.Url;
                Modal(() => Button(f, "Сообщество").PerformClick(), dialog =>
                {
                    Search(dialog, "Load " + tag); Get<ListBox>(dialog, "list").SelectedIndex = 0;
                    // Loading must close the dialog, since Modal returns only when the dialog's
                    // modal loop ends and the handler doesn't close it.
                    Button(dialog, "Загрузить выбранный").PerformClick();
                });
                Assert.Equal(new[] { 120, 105, 95, 5, 100, 100, 100, 110 }, Get<SoftSlider[]>(f, "bars").Select(b => b.Value));
                Assert.False(Get<bool>(f, "live"));
                Assert.Equal("Конфиг загружен — проверьте параметры и нажмите «Применить».", StatusOf(f));
            });
        }

        [Fact]
        public void CursorLibraryPublishesListsLoadsAndDeletes()
        {
            var s = new CommunitySession();
            // Only the session's sign-in is needed; the dialog is disposed straight away.
            using (var d = Open(s)) Auth(d, "gus" + tag, "pw", "Регистрация");
            using (var settings = new CursorSettings())
            {
                // A style other than 4, so the later check shows that loading from the library
                // changed it.
                settings.Style = 2;
                using (var library = new CursorCommunity(new Palette(false), s, settings))
                {
                    // Waits for the first list load: busy clear and the status showing the count
                    // prefix.
                    library.Show(); Pump(() => !Get<bool>(library, "busy") && StatusOf(library).StartsWith("Курсоров"));
                    // A native cursor file path blocks publishing; clearing it next lets the drawn
                    // style go through.
                    settings.NativePath = Path.Combine(Folder, "cursor-native.cur");
                    Button(library, "Опубликовать").PerformClick();
                    Assert.Equal("Публикуются только статические PNG и встроенные формы.", StatusOf(library));
                    settings.NativePath = null;
                    Get<TextBox>(library, "title").Text = "Diamond " + tag; Click(library, "Опубликовать");
                    Search(library, "diamond " + tag, "Обновить / поиск");
                    Assert.Equal("Diamond " + tag, Get<ListBox>(library, "list").Items.Cast<CursorItem>().Single().title);
                    Get<ListBox>(library, "list").SelectedIndex = 0;
                    Button(library, "Загрузить в редактор").PerformClick();
                    // Loading into the editor hides the library, and Pump waits for that.
                    Pump(() => !library.Visible);
                }
                // The loaded cursor sets style 4 and a 32-pixel image, though publishing started
                // from style 2.
                Assert.Equal(4, settings.Style);
                Assert.Equal(32, settings.Image.Width);
                using (var library = new CursorCommunity(new Palette(false), s, settings))
                {
                    library.Show(); Pump(() => StatusOf(library).StartsWith("Курсоров"));
                    Search(library, "Diamond " + tag, "Обновить / поиск"); Get<ListBox>(library, "list").SelectedIndex = 0;
                    // The same session is still signed in as the author, so this delete succeeds.
                    Confirm(() => Button(library, "Удалить свой").PerformClick());
                    Pump(() => StatusOf(library) == "Курсоров: 0");
                }
            }
        }

        [Fact]
        public void AddressesAndConfigRangesAreChecked()
        {
            foreach (string ok in new[] { "https://example.com", "http://127.0.0.1:8765", "http://localhost/api" }) Assert.True(CommunitySession.Valid(new Uri(ok)), ok);
            // Refused: HTTP to other hosts, other schemes, and any address carrying user info, a
            // query or a fragment.
            foreach (string bad in new[] { "http://example.com", "ftp://127.0.0.1", "https://u:p@example.com", "https://example.com/?a=1", "https://example.com/#x" }) Assert.False(CommunitySession.Valid(new Uri(bad)), bad);
            // Validate is private and static, so it is reached by reflection, which wraps its
            // exceptions in TargetInvocationException.
            var validate = typeof(CommunityDialog).GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static);
            // Edge values pass where neighbours fail: 75 in slot 0 against 74, 20 in slot 3
            // against 21, and 150 in slot 7 against 151.
            validate.Invoke(null, new object[] { new[] { 75, 115, 85, 20, 110, 85, 110, 150 } });
            // null and a four-value array are refused too; each inner exception must be exactly
            // Exception, not a subtype.
            foreach (var bad in new[] { null, new[] { 100, 100, 100, 0 }, new[] { 74, 100, 100, 0, 100, 100, 100, 100 }, new[] { 100, 100, 100, 21, 100, 100, 100, 100 }, new[] { 100, 100, 100, 0, 100, 100, 100, 151 } })
                Assert.IsType<Exception>(Assert.Throws<TargetInvocationException>(() => validate.Invoke(null, new object[] { bad })).InnerException);
        }
    }
}
