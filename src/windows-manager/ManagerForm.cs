/*
 * Runs the moderator desktop window: a sign-in panel hands the typed credentials to Api.Login, and
 * on success swaps to a dashboard with three tabbed panels for overview statistics, registered
 * users and direct links. LoadData fetches analytics, users and links together and stores them in
 * shared fields, which FillStats, FillUsers and FillLinks then render into labels, a graph and
 * grids. Every network action runs through Work, which uses the busy flag so only one operation
 * runs at a time and turns a 401 into a full sign-out via Reset. Actions recomputes which buttons
 * are enabled from the signed-in actor, the selected rows and busy, and is called after every
 * state change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolriRix
{
    /// <summary>
    /// Sealed form that owns all UI state; the dictionaries come straight from Api responses and
    /// are read only through the Data helpers.
    /// </summary>
    sealed class ManagerForm : Form
    {
        /// <summary>
        /// Native call used only to free the icon handle created by Bitmap.GetHicon in the
        /// constructor.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);
        /// <summary>
        /// Shared palette: bg is the window and input background, card the panel and grid
        /// background, muted the secondary text, mint the accent for live activity.
        /// </summary>
        readonly Color bg = Color.FromArgb(17, 18, 30), card = Color.FromArgb(25, 27, 43), muted = Color.FromArgb(164, 171, 194), mint = Color.FromArgb(114, 224, 186);
        /// <summary>
        /// Replaced with a new instance on every Reset, so it must not be cached elsewhere.
        /// </summary>
        Api api = new Api();
        /// <summary>
        /// actor is the signed-in account and stays null while signed out, which is what stops
        /// LoadData and the timer; analytics holds the last analytics response.
        /// </summary>
        Dictionary<string, object> actor, analytics;
        /// <summary>
        /// Start empty rather than null so the Fill methods can iterate them before the first load.
        /// </summary>
        List<Dictionary<string, object>> users = new List<Dictionary<string, object>>(), links = new List<Dictionary<string, object>>();
        Panel login, dashboard, overview, userPanel, linkPanel;
        Label message, identity, statsNote, latest;
        TextBox email, password, filter;
        DataGridView userGrid, linkGrid, activityGrid;
        Graph graph;
        NiceButton enter, refresh, logout, approve, revoke, rotate, disable, directApprove, directRevoke, directRotate, copy;
        /// <summary>
        /// Four value labels in the order total users, pending approval, active in the last minute,
        /// total traffic; FillStats writes them by index.
        /// </summary>
        Label[] metrics = new Label[4];
        System.Windows.Forms.Timer timer;
        /// <summary>
        /// busy blocks overlapping operations; closing is set once the form starts closing so
        /// pending awaits skip touching disposed controls.
        /// </summary>
        bool busy, closing;
        string tab = "overview";
        internal ManagerForm()
        {
            Text = "Sellalix Belverex VPN Manager"; ClientSize = new Size(1080, 780); MinimumSize = new Size(1096, 819);
            BackColor = bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10f); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
            // Draws a 64×64 app icon in memory, a filled circle with a white arrow, instead of
            // loading one from resources.
            using (var bmp = new Bitmap(64, 64)) using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
                using (var b = new SolidBrush(Color.FromArgb(116, 90, 247))) g.FillEllipse(b, 2, 2, 60, 60);
                using (var pen = new Pen(Color.White, 4)) { g.DrawLine(pen, 18, 41, 43, 18); g.DrawLine(pen, 28, 18, 43, 18); g.DrawLine(pen, 43, 18, 43, 33); }
                // The icon is cloned so that the GDI handle from GetHicon can be released right
                // away with DestroyIcon.
                var h = bmp.GetHicon(); Icon = (Icon)Icon.FromHandle(h).Clone(); DestroyIcon(h);
            }
            Controls.Add(L("Sellalix Belverex VPN", 28, 22, 430, 34, 20f, FontStyle.Bold));
            Controls.Add(L("УПРАВЛЕНИЕ СЕРВИСОМ", 30, 61, 390, 20, 9f, FontStyle.Bold, Color.FromArgb(191, 171, 255)));
            identity = L("sellalixascetvpn.ru", 650, 27, 400, 30, 10f, FontStyle.Regular, muted); identity.TextAlign = ContentAlignment.MiddleRight; identity.Anchor = AnchorStyles.Top | AnchorStyles.Right; Controls.Add(identity);
            message = L("", 28, 92, 1024, 38, 10f, FontStyle.Regular, muted); message.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(message);
            BuildLogin(); BuildDashboard();
            // Background refresh every 30,000 ms (30 s); it is created here but started only after
            // a successful sign-in.
            timer = new System.Windows.Forms.Timer { Interval = 30000 };
            // Skips a tick while another operation runs or nobody is signed in, and passes
            // showBusy false so the status line is not replaced by the loading text.
            timer.Tick += async (s, e) => { if (!busy && actor != null) await Work(LoadData, false); };
            // Sets closing before disposing the Api so that Work and LoadData can see it after any
            // in-flight request returns.
            FormClosing += (s, e) => { closing = true; timer.Stop(); api.Dispose(); };
        }
        /// <summary>
        /// In preview mode the window appears without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return Program.Preview; } }

        /// <summary>
        /// Label factory with absolute pixel layout; color defaults to white when none is given.
        /// </summary>
        Label L(string t, int x, int y, int w, int h, float size = 10f, FontStyle style = FontStyle.Regular, Color? color = null)
        { return new Label{Text=t,Location=new Point(x,y),Size=new Size(w,h),Font=new Font("Segoe UI",size,style),ForeColor=color??Color.White}; }
        /// <summary>
        /// Button factory; the fill defaults to the purple primary color used for the main action
        /// buttons.
        /// </summary>
        NiceButton B(string t, int x, int y, int w, Color? color = null) { return new NiceButton { Text = t, Location = new Point(x, y), Width = w, Fill = color ?? Color.FromArgb(116, 90, 247) }; }
        /// <summary>
        /// Card-colored panel factory used for the login area, metric tiles and the activity box.
        /// </summary>
        Panel P(int x, int y, int w, int h) { return new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = card }; }
        /// <summary>
        /// Builds the static sign-in panel; only email, password and the Войти button are wired to
        /// logic.
        /// </summary>
        void BuildLogin()
        {
            login = P(28, 147, 1024, 585); login.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(login);
            login.Controls.Add(L("Сервис под контролем", 35, 39, 440, 47, 27f, FontStyle.Bold));
            login.Controls.Add(L("Доступы, пользователи и настоящий трафик —\nв отдельном приложении для модератора.", 37, 100, 440, 75, 13f, FontStyle.Regular, muted));
            login.Controls.Add(L("↗", 42, 210, 70, 80, 45f, FontStyle.Bold, mint));
            login.Controls.Add(L("Одобрение заявок\nУправление личными подключениями\nСтатистика без предположений о статусе VPN", 38, 310, 450, 130, 12f, FontStyle.Regular, muted));
            login.Controls.Add(L("Вход в управление", 557, 41, 425, 43, 23f, FontStyle.Bold));
            login.Controls.Add(L("Только модератор или владелец сервиса.", 560, 95, 410, 38, 10f, FontStyle.Regular, muted));
            login.Controls.Add(L("Электронная почта", 560, 150, 400, 25));
            // MaxLength caps the address at 254 characters and the password below at 128.
            email = new TextBox { Location = new Point(560, 179), Size = new Size(400, 35), BackColor = bg, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12), MaxLength = 254 };
            login.Controls.Add(email); login.Controls.Add(L("Пароль", 560, 237, 400, 25));
            password = new TextBox { Location = new Point(560, 266), Size = new Size(400, 35), BackColor = bg, ForeColor = Color.White, UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12), MaxLength = 128 };
            login.Controls.Add(password);
            // Both the button and Enter in the password box call SignIn; SuppressKeyPress stops
            // the Enter keystroke from reaching the text box.
            enter = B("Войти", 560, 332, 400); enter.Click += async (s, e) => await SignIn(); login.Controls.Add(enter);
            password.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await SignIn(); } };
            login.Controls.Add(L("Пароль и сессия не сохраняются на компьютере.\nЕсли доступа ещё нет, получи приглашение\nот владельца на sellalixascetvpn.ru.", 560, 396, 405, 90, 9f, FontStyle.Regular, muted));
            login.Controls.Add(L("Это приложение управляет доступом.\nДля подключения нужен отдельный VPN-клиент.", 37, 505, 880, 50, 10f, FontStyle.Regular, muted));
        }
        /// <summary>
        /// Builds the hidden dashboard: a tab strip, refresh and logout, then three panels stacked
        /// at the same location whose visibility ShowTab toggles.
        /// </summary>
        void BuildDashboard()
        {
            dashboard = new Panel { Location = new Point(28, 137), Size = new Size(1024, 607), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Visible = false }; Controls.Add(dashboard);
            string[] t = { "Обзор", "Пользователи", "Личные подключения" };
            for (int i = 0; i < 3; i++)
            {
                // n copies the loop index so each click handler keeps its own value; buttons sit
                // at x = 0, 145 and 315, the third being wider (215) for its longer caption.
                int n = i; var b = B(t[i], i == 0 ? 0 : i == 1 ? 145 : 315, 0, i == 2 ? 215 : 130, Color.FromArgb(39, 40, 61)); b.Click += (s, e) => ShowTab(n == 0 ? "overview" : n == 1 ? "users" : "links"); dashboard.Controls.Add(b);
            }
            // Manual refresh shows the loading text, unlike the timer refresh.
            refresh = B("Обновить", 747, 0, 132, Color.FromArgb(39, 40, 61)); refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right; refresh.Click += async (s, e) => await Work(LoadData, true); dashboard.Controls.Add(refresh);
            // Reset is in finally, so the local session is cleared even when the logout request
            // fails or times out.
            logout = B("Выйти", 894, 0, 130, Color.FromArgb(39, 40, 61)); logout.Anchor = AnchorStyles.Top | AnchorStyles.Right; logout.Click += async (s, e) => await Work(async () => { try { await api.Request("logout", new Dictionary<string, object>(), 15000); } finally { Reset(); } }, true); dashboard.Controls.Add(logout);
            overview = new Panel { Location = new Point(0, 62), Size = new Size(1024, 545), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right }; dashboard.Controls.Add(overview);
            string[] mt = { "ПОЛЬЗОВАТЕЛЕЙ", "ЖДУТ ОДОБРЕНИЯ", "АКТИВНОСТЬ ЗА 60 С", "ТРАФИК ВСЕГО" };
            // Tiles are 244 px wide on a 260 px step; the activity tile (index 2) uses the mint
            // color.
            for (int i = 0; i < 4; i++) { var p = P(i * 260, 0, 244, 106); overview.Controls.Add(p); p.Controls.Add(L(mt[i], 16, 15, 220, 21, 8f, FontStyle.Bold, muted)); metrics[i] = L("—", 16, 44, 220, 45, 25f, FontStyle.Bold, i == 2 ? mint : Color.White); p.Controls.Add(metrics[i]); }
            statsNote = L("Загружаем статистику…", 0, 120, 1000, 29, 10f, FontStyle.Regular, muted); overview.Controls.Add(statsNote);
            graph = new Graph { Location = new Point(0, 158), Size = new Size(619, 302), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left }; overview.Controls.Add(graph);
            var act = P(638, 158, 386, 302); act.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right; overview.Controls.Add(act);
            act.Controls.Add(L("Недавняя активность", 17, 16, 355, 26, 12f, FontStyle.Bold)); act.Controls.Add(L("Трафик за последнюю минуту", 17, 47, 350, 25, 9f, FontStyle.Regular, muted));
            // The activity grid lists only entries flagged active in the last minute; FillStats
            // fills it.
            activityGrid = Grid(new[]{"Имя", "Тип"}); activityGrid.Location = new Point(16, 85); activityGrid.Size = new Size(354, 198); activityGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; act.Controls.Add(activityGrid);
            latest = L("Активность означает передачу данных; это не проверка подключения устройства.", 0, 476, 1020, 45, 9f, FontStyle.Regular, muted); latest.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; overview.Controls.Add(latest);
            userPanel = new Panel { Location = new Point(0, 62), Size = new Size(1024, 545), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Visible = false }; dashboard.Controls.Add(userPanel);
            // Every keystroke rebuilds the user grid from the cached list without a network call.
            filter = new TextBox { Location = new Point(0, 0), Size = new Size(510, 32), BackColor = card, ForeColor = Color.White, Font = new Font("Segoe UI", 11f) }; filter.TextChanged += (s, e) => FillUsers(); userPanel.Controls.Add(filter);
            userPanel.Controls.Add(L("Поиск по имени или почте", 528, 4, 490, 28, 9f, FontStyle.Regular, muted));
            // Selection changes re-evaluate which action buttons may be used.
            userGrid = Grid(new[]{"Имя", "Почта", "Доступ", "Трафик", "Последняя активность"}); userGrid.Location = new Point(0, 49); userGrid.Size = new Size(1024, 388); userGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; userGrid.SelectionChanged += (s, e) => Actions(); userPanel.Controls.Add(userGrid);
            approve = B("Одобрить / восстановить", 0, 455, 220); revoke = B("Приостановить", 232, 455, 170, Color.FromArgb(95, 48, 64)); rotate = B("Обновить профиль", 414, 455, 180, Color.FromArgb(39, 40, 61)); disable = B("Отключить аккаунт", 608, 455, 190, Color.FromArgb(95, 48, 64));
            foreach (var b in new[] { approve, revoke, rotate, disable }) { b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; userPanel.Controls.Add(b); }
            // All four user buttons go through UserAction, which re-checks permission and asks for
            // confirmation.
            approve.Click += async (s, e) => await UserAction("approve"); revoke.Click += async (s, e) => await UserAction("revoke"); rotate.Click += async (s, e) => await UserAction("rotate"); disable.Click += async (s, e) => await UserAction("disable");
            var userNote = L("Обновление профиля заменяет старую ссылку. Пароли пользователей здесь недоступны.", 0, 510, 1010, 28, 9f, FontStyle.Regular, muted); userNote.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; userPanel.Controls.Add(userNote);

            linkPanel = new Panel { Location = new Point(0, 62), Size = new Size(1024, 545), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Visible = false }; dashboard.Controls.Add(linkPanel);
            linkPanel.Controls.Add(L("Личные подключения без регистрации", 0, 0, 950, 34, 17f, FontStyle.Bold));
            linkPanel.Controls.Add(L("Ссылка даёт доступ к VPN. Передавай её только тому, для кого она создана.", 0, 41, 1000, 31, 10f, FontStyle.Regular, muted));
            // The link grid keeps each link dictionary in the row Tag, like the user grid.
            linkGrid = Grid(new[]{"№", "Имя", "Доступ", "Отправлено", "Получено", "Последняя активность"}); linkGrid.Location = new Point(0, 89); linkGrid.Size = new Size(1024, 348); linkGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; linkGrid.SelectionChanged += (s, e) => Actions(); linkPanel.Controls.Add(linkGrid);
            copy = B("Скопировать ссылку", 0, 455, 215); directApprove = B("Восстановить", 227, 455, 160); directRevoke = B("Приостановить", 399, 455, 165, Color.FromArgb(95, 48, 64)); directRotate = B("Обновить профиль", 576, 455, 180, Color.FromArgb(39, 40, 61));
            foreach (var b in new[] { copy, directApprove, directRevoke, directRotate }) { b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; linkPanel.Controls.Add(b); }
            copy.Click += async (s, e) => await Work(async () => { var l = Selected(linkGrid); if (l == null || Data.S(l, "status", "") != "approved") throw new Exception("Выбери подключение с открытым доступом."); var r = await api.Request("direct-links/" + Data.Id(l) + "/profile", null, 15000); var uri = Data.S(r, "uri", ""); if (Data.S(r, "status", "") != "approved" || !uri.StartsWith("vless://")) throw new Exception("Профиль недоступен. Обнови список."); System.Windows.Forms.Clipboard.SetText(uri); Message("Личная ссылка скопирована. Передай её только нужному человеку.", false); }, true);
            directApprove.Click += async (s, e) => await DirectAction("approve"); directRevoke.Click += async (s, e) => await DirectAction("revoke"); directRotate.Click += async (s, e) => await DirectAction("rotate");
            var dnote = L("После обновления прежняя ссылка перестаёт работать. Скопируй новую и передай пользователю.", 0, 510, 1010, 28, 9f, FontStyle.Regular, muted); dnote.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; linkPanel.Controls.Add(dnote);
        }
        /// <summary>
        /// Shared read-only grid style: single full-row selection, no row headers, columns
        /// stretched to fill; each column uses its header text as its name too.
        /// </summary>
        DataGridView Grid(string[] columns)
        {
            var g = new DataGridView
            {
                BackgroundColor = card, BorderStyle = BorderStyle.None, ReadOnly = true,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                EnableHeadersVisualStyles = false, GridColor = Color.FromArgb(42, 45, 62)
            };
            g.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = card,
                ForeColor = Color.White,
                SelectionBackColor = Color.FromArgb(68, 54, 105),
                SelectionForeColor = Color.White,
                Font = new Font("Segoe UI", 9f),
                Padding = new Padding(8, 0, 3, 0)
            };
            g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(34, 36, 54),
                ForeColor = muted,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            g.ColumnHeadersHeight = 36;
            g.RowTemplate.Height = 39;
            foreach (var c in columns) g.Columns.Add(c, c);
            return g;
        }
        /// <summary>
        /// Validates input, then signs in and loads data inside Work so a failure leaves the login
        /// panel in place with an error message.
        /// </summary>
        async Task SignIn()
        {
            // Checked before Work as well, so the password box is not cleared for a sign-in that
            // Work would drop.
            if (busy) return;
            string address = email.Text.Trim(), secret = password.Text;
            if (address.Length == 0 || secret.Length == 0) { Message("Введи почту и пароль.", true); return; }
            // The password is removed from the text box before the request; only the local secret
            // carries it to Api.Login.
            password.Clear();
            await Work(async () => {
                // Role "owner" is shown as Владелец, and every other role as Модератор.
                actor = await api.Login(address, secret); login.Visible = false; dashboard.Visible = true; identity.Text = Data.S(actor, "name", "") + " · " + (Data.S(actor, "role", "") == "owner" ? "Владелец" : "Модератор"); ShowTab("overview");
                // The timer starts only after the first load succeeds; if LoadData throws, the
                // dashboard stays visible but without auto-refresh.
                await LoadData(); timer.Start(); Message("Данные сервиса загружены.", false);
            }, true);
        }
        /// <summary>
        /// Runs one operation at a time: a call made while busy or closing returns at once and is
        /// not queued. Buttons are disabled for the duration and restored in finally.
        /// </summary>
        async Task Work(Func<Task> operation, bool showBusy = true)
        {
            if (busy || closing) return; busy = true; if (showBusy) Message("Загружаем…", false); UseWaitCursor = true;
            enter.Enabled = false; refresh.Enabled = false; logout.Enabled = false; Actions();
            // A 401 from the API signs the user out; other failures just show their message, and
            // non-API errors are hidden once the form is closing.
            try { await operation(); }
            catch (ApiFailure ex) { if (ex.Status == 401) { Reset(); Message("Сессия закончилась. Войди снова.", true); } else Message(ex.Message, true); }
            catch (Exception ex) { if (!closing) Message(ex.Message, true); }
            finally { busy = false; if (!closing) { UseWaitCursor = false; enter.Enabled = true; refresh.Enabled = true; logout.Enabled = true; Actions(); } }
        }
        /// <summary>
        /// Loads the three datasets in parallel with a 15,000 ms timeout each; if any request
        /// fails, WhenAll throws before any field is assigned, so the previous data stays on
        /// screen.
        /// </summary>
        async Task LoadData()
        {
            if (actor == null) return;
            Task<Dictionary<string, object>> a = api.Request("analytics", null, 15000), u = api.Request("users", null, 15000), d = api.Request("direct-links", null, 15000);
            // Returns without rendering if the window began closing while the requests were in
            // flight.
            await Task.WhenAll(a, u, d); if (closing) return;
            // The timestamp is UTC shifted by a fixed +3 hours and labelled МСК.
            analytics = a.Result; users = Data.List(u.Result, "users"); links = Data.List(d.Result, "links"); FillStats(); FillUsers(); FillLinks(); Message("Обновлено: " + DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("HH:mm:ss") + " МСК", false);
        }
        /// <summary>
        /// Fills the metric tiles, the daily graph and the activity grid from users and analytics;
        /// when analytics reports unavailable, traffic figures show a dash or an explanatory note
        /// instead of zeros.
        /// </summary>
        void FillStats()
        {
            // Only role "user" accounts are counted; e.g. a pending user, an approved user and a
            // moderator give n = 2 and p = 1.
            int n = 0, p = 0; foreach (var u in users) if (Data.S(u, "role", "") == "user") { n++; if (Data.S(u, "status", "") == "pending") p++; }
            metrics[0].Text = n.ToString(); metrics[1].Text = p.ToString();
            bool ok = Data.B(analytics, "available");
            metrics[2].Text = ok ? Data.S(analytics, "activeLastMinute", "0") : "—";
            // Total traffic is upload plus download before formatting; in the preview data that is
            // 2,500,000,000 + 14,600,000,000 = 17,100,000,000 bytes.
            var tot = Data.D(analytics, "totals"); var td = Data.D(analytics, "today"); metrics[3].Text = ok ? Data.Size(Data.Bytes(tot, "uploadBytes") + Data.Bytes(tot, "downloadBytes")) : "—";
            statsNote.Text = ok ? "Сегодня: ↑ " + Data.Size(Data.Bytes(td, "uploadBytes")) + "   ↓ " + Data.Size(Data.Bytes(td, "downloadBytes")) + "   ·   Собрано " + Data.When(analytics, "collectedAt") : "Сбор статистики недоступен. Показатели не заменяются предположениями.";
            // The graph gets the daily list and the availability flag, and Invalidate forces it to
            // repaint with them.
            graph.Available = ok; graph.Daily = Data.List(analytics, "daily"); graph.Invalidate();
            activityGrid.Rows.Clear();
            // Rows are tagged Личное for kind "direct" and Аккаунт for any other kind.
            if (ok) foreach (var x in Data.List(analytics, "users")) if (Data.B(x, "activeLastMinute")) activityGrid.Rows.Add(Data.S(x, "name", ""), Data.S(x, "kind", "")=="direct" ? "Личное" : "Аккаунт");
        }
        /// <summary>
        /// Linear search of the analytics users list that matches both id and kind, so a registered
        /// account and a direct link sharing an id stay apart; returns null when there is no match.
        /// </summary>
        Dictionary<string, object> Traffic(string id, string kind)
        { foreach (var x in Data.List(analytics, "users")) if (Data.S(x, "id", "") == id && Data.S(x, "kind", "") == kind) return x; return null; }
        /// <summary>
        /// Rebuilds the user grid from the cached list, applying the filter and restoring the
        /// previous selection by id.
        /// </summary>
        void FillUsers()
        {
            // The selected id is read before Rows.Clear, since clearing drops the selection.
            string selected = Data.S(Selected(userGrid), "id", ""); string q = filter.Text.Trim(); userGrid.Rows.Clear();
            foreach (var u in users)
            {
                if (Data.S(u, "role", "") == "user")
                {
                    string name = Data.S(u,"name",""), mail=Data.S(u,"email","");
                    // Case-insensitive substring match on name or email; an empty query keeps
                    // every user.
                    if (q.Length>0 && name.IndexOf(q,StringComparison.CurrentCultureIgnoreCase)<0 && mail.IndexOf(q,StringComparison.CurrentCultureIgnoreCase)<0) continue;
                    var t=Traffic(Data.S(u,"id",""),"registered");
                    // Traffic shows Нет данных when there is no analytics entry for the user or
                    // analytics is unavailable.
                    int i=userGrid.Rows.Add(name,mail,Data.Status(Data.S(u,"status","")),t==null||!Data.B(analytics,"available")?"Нет данных":Data.Size(Data.Bytes(t,"uploadBytes")+Data.Bytes(t,"downloadBytes")),Data.When(t,"lastActivityAt"));
                    // The Tag holds the source dictionary so Selected can hand it to the action
                    // methods.
                    userGrid.Rows[i].Tag = u; if (Data.S(u,"id","")==selected) userGrid.Rows[i].Selected=true;
                }
            }
            Actions();
        }
        /// <summary>
        /// Same rebuild-and-reselect pattern as FillUsers, without filtering; traffic columns come
        /// from the link dictionaries themselves, not from analytics users.
        /// </summary>
        void FillLinks()
        {
            string selected = Data.S(Selected(linkGrid), "id", ""); linkGrid.Rows.Clear();
            foreach (var d in links) { int i = linkGrid.Rows.Add(Data.S(d, "number", ""), Data.S(d, "name", ""), Data.Status(Data.S(d, "status", "")), Data.B(analytics, "available") ? Data.Size(Data.Bytes(d, "uploadBytes")) : "Нет данных", Data.B(analytics, "available") ? Data.Size(Data.Bytes(d, "downloadBytes")) : "Нет данных", Data.When(d, "lastActivityAt")); linkGrid.Rows[i].Tag = d; if (Data.S(d, "id", "") == selected) linkGrid.Rows[i].Selected = true; }
            Actions();
        }
        /// <summary>
        /// Returns the first selected row's dictionary, or null when the grid is null, nothing is
        /// selected or the Tag is not a dictionary.
        /// </summary>
        static Dictionary<string, object> Selected(DataGridView g) { return g != null && g.SelectedRows.Count > 0 ? g.SelectedRows[0].Tag as Dictionary<string, object> : null; }
        /// <summary>
        /// Central enable rule for all action buttons; call it after any change to busy, actor,
        /// data or selection.
        /// </summary>
        void Actions()
        {
            // Grid SelectionChanged can fire while BuildDashboard is still creating controls,
            // before these buttons exist.
            if (approve == null || directApprove == null) return;
            var user=Selected(userGrid); var dlink=Selected(linkGrid);
            // Per-action permission comes from Data.CanUser; the disable button is shown only to
            // owners.
            approve.Enabled = !busy && Data.CanUser(actor, user, "approve"); revoke.Enabled = !busy && Data.CanUser(actor, user, "revoke"); rotate.Enabled = !busy && Data.CanUser(actor, user, "rotate"); disable.Visible = Data.S(actor,"role","")=="owner"; disable.Enabled = !busy && Data.CanUser(actor, user, "disable");
            // Copy, suspend and rotate for a direct link need a moderator-level actor and the
            // status "approved".
            bool active = dlink != null && Data.S(dlink, "status", "") == "approved"; copy.Enabled = (!busy && Data.IsModerator(actor)) && active; directRevoke.Enabled = (!busy && Data.IsModerator(actor)) && active; directRotate.Enabled = (!busy && Data.IsModerator(actor)) && active;
            // Restore is offered only for status "revoked"; any other status leaves all four link
            // buttons disabled.
            directApprove.Enabled = !busy && Data.IsModerator(actor) && dlink != null && Data.S(dlink, "status", "") == "revoked";
        }
        /// <summary>
        /// Runs a user action by name, which is also the last URL segment of the request.
        /// </summary>
        async Task UserAction(string action)
        {
            // Permission is checked again at click time, because the selection may have changed
            // since the buttons were last updated.
            var target = Selected(userGrid); if (!Data.CanUser(actor, target, action)) return;
            // Only approve skips confirmation; the prompt names the user by email.
            if (action != "approve" && !Confirm(action, Data.S(target, "email", ""))) return;
            // Data is reloaded after the action so statuses come from the server; revoke and
            // disable both end with the same stopped-access message.
            await Work(async () => { await api.Request("users/" + Data.Id(target) + "/" + action, new Dictionary<string, object>(), 15000); await LoadData(); Message(action=="approve"?"Доступ открыт.":action=="rotate"?"Профиль обновлён. Пользователь скачает новый в кабинете.":"Доступ остановлен.", false); }, true);
        }
        /// <summary>
        /// Direct-link counterpart of UserAction; it checks only for a moderator actor and a
        /// selection, and relies on the button state for status.
        /// </summary>
        async Task DirectAction(string action)
        {
            var d = Selected(linkGrid); if (d == null || !Data.IsModerator(actor)) return; if (action != "approve" && !Confirm(action, Data.S(d, "name", ""))) return;
            await Work(async () => { await api.Request("direct-links/" + Data.Id(d) + "/" + action, new Dictionary<string, object>(), 15000); await LoadData(); Message(action == "approve" ? "Личный доступ восстановлен." : action == "rotate" ? "Профиль обновлён. Скопируй новую ссылку и передай пользователю." : "Личный доступ приостановлен.", false); }, true);
        }
        /// <summary>
        /// Returns true only when the user picks Yes; any action other than rotate or disable gets
        /// the suspend-access text.
        /// </summary>
        bool Confirm(string action, string name)
        {
            string t = action=="rotate" ? "Обновить профиль «"+name+"»?\nСтарая ссылка перестанет работать." : action=="disable" ? "Отключить аккаунт «"+name+"»?\nВход и VPN-доступ будут закрыты. Самостоятельное восстановление здесь недоступно." : "Приостановить VPN-доступ «"+name+"»?";
            return MessageBox.Show(this,t,"Подтверждение",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;
        }
        /// <summary>
        /// Exactly one of the three stacked panels is visible after each call.
        /// </summary>
        void ShowTab(string which) { tab=which; overview.Visible=which=="overview"; userPanel.Visible=which=="users"; linkPanel.Visible=which=="links"; Actions(); }
        /// <summary>
        /// Errors are shown in a pink tone, everything else in the muted color.
        /// </summary>
        void Message(string text,bool error=false){message.Text=text;message.ForeColor=error?Color.FromArgb(255,159,178):muted;}
        /// <summary>
        /// Clears all session state and returns to the login panel; used by logout and on a 401.
        /// </summary>
        void Reset()
        {
            // The Api is disposed and replaced, so the next sign-in starts with a fresh client.
            timer.Stop(); actor=null; analytics=null; users.Clear(); links.Clear(); userGrid.Rows.Clear(); linkGrid.Rows.Clear(); activityGrid.Rows.Clear(); api.Dispose(); api=new Api();
            dashboard.Visible=false; login.Visible=true; password.Clear(); identity.Text="sellalixascetvpn.ru"; Message(""); Actions();
        }
        /// <summary>
        /// Fills the dashboard with fixed sample data and no network calls, then renders it through
        /// the same Fill methods and opens the requested tab; the timer is never started here.
        /// </summary>
        internal void PreviewDashboard(string which) { actor=new Dictionary<string, object>{{"id","mod"},{"name","Алексей"},{"role","moderator"},{"status","approved"}}; analytics=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>("{\"available\":true,\"collectedAt\":\"2026-10-08T18:30:00Z\",\"totals\":{\"uploadBytes\":\"2500000000\",\"downloadBytes\":\"14600000000\"},\"today\":{\"uploadBytes\":\"500000000\",\"downloadBytes\":\"2100000000\"},\"activeLastMinute\":2,\"users\":[{\"id\":\"1\",\"kind\":\"direct\",\"name\":\"Алексей\",\"activeLastMinute\":true},{\"id\":\"2\",\"kind\":\"registered\",\"name\":\"Друг\",\"activeLastMinute\":true}],\"daily\":[{\"date\":\"2026-10-02\",\"uploadBytes\":\"100000000\",\"downloadBytes\":\"400000000\"},{\"date\":\"2026-10-03\",\"uploadBytes\":\"200000000\",\"downloadBytes\":\"800000000\"},{\"date\":\"2026-10-04\",\"uploadBytes\":\"100000000\",\"downloadBytes\":\"600000000\"},{\"date\":\"2026-10-05\",\"uploadBytes\":\"250000000\",\"downloadBytes\":\"1500000000\"},{\"date\":\"2026-10-06\",\"uploadBytes\":\"100000000\",\"downloadBytes\":\"1100000000\"},{\"date\":\"2026-10-07\",\"uploadBytes\":\"200000000\",\"downloadBytes\":\"900000000\"},{\"date\":\"2026-10-08\",\"uploadBytes\":\"500000000\",\"downloadBytes\":\"2100000000\"}]}"); users.Add(new Dictionary<string,object>{{"id","a"},{"role","user"},{"status","pending"}}); login.Visible=false; dashboard.Visible=true; identity.Text="Алексей · Модератор"; users[0]["name"]="Заявка пользователя"; users[0]["email"]="friend@example.com"; links.Add(new Dictionary<string,object>{{"id","link1"},{"number",1},{"name","Личное подключение 1"},{"status","approved"},{"uploadBytes","500000000"},{"downloadBytes","2100000000"},{"lastActivityAt","2026-10-08T18:30:00Z"}}); links.Add(new Dictionary<string,object>{{"id","link2"},{"number",2},{"name","Личное подключение 2"},{"status","revoked"},{"uploadBytes","0"},{"downloadBytes","0"}}); FillStats(); FillUsers(); FillLinks(); ShowTab(which); Message("Демонстрационные данные для проверки интерфейса",false); }
    }
}
