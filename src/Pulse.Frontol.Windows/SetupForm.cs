/*
 * Runs a Windows Forms window that points the agent at a Frontol Firebird database, checks it,
 * lets the user pick registers and binds the computer to the Pulse service with an activation
 * code. Every button runs through one wrapper that disables the button row and turns any exception
 * into a pinned status message. Between actions, a five-second timer refreshes the status line
 * from the local status file. The fields saved, probed and probeResult are shared by all actions
 * and hold the last persisted configuration and the last successful probe. Actions that change the
 * binding stop the Windows service, save the configuration, call the API and start the service
 * again; if the call fails, they restart the service only if it had been running before.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace Pulse.Frontol.Windows;

public sealed class SetupForm : Form
{
    /// <summary>
    /// Lists connection candidates found by discovery or read from an INI file; choosing one fills
    /// the connection fields below.
    /// </summary>
    private readonly ComboBox candidates = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DisplayMember = nameof(Core.ConnectionCandidate.Address) };
    private readonly TextBox server = new() { Text = "https://pulse.example/", Dock = DockStyle.Fill };
    private readonly TextBox address = new() { Dock = DockStyle.Fill };
    private readonly TextBox database = new() { Text = "MAIN.GDB", Dock = DockStyle.Fill };
    private readonly TextBox user = new() { Dock = DockStyle.Fill };
    private readonly TextBox password = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
    private readonly ComboBox charset = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox polling = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Upper-case casing and a 12-character limit match the activation code format that Connect
    /// enforces with its regex.
    /// </summary>
    private readonly TextBox code = new() { Dock = DockStyle.Fill, CharacterCasing = CharacterCasing.Upper, MaxLength = 12 };
    private readonly CheckedListBox registers = new() { Dock = DockStyle.Fill, CheckOnClick = true, DisplayMember = nameof(Core.Register.Name) };
    private readonly CheckBox consent = new() { Text = "Разрешаю передачу выбранных касс, чеков и товарных строк в Пульс", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = true };
    private readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
    /// <summary>
    /// Configuration last loaded from or written to LocalFiles; null until a configuration exists,
    /// and Connect and Probe use it to decide whether this computer is already bound.
    /// </summary>
    private Core.AgentConfiguration? saved;
    /// <summary>
    /// Settings that the last successful probe used; Connect and SaveSettings compare it by value
    /// with the current fields and probe again when they differ.
    /// </summary>
    private Core.DatabaseSettings? probed;
    /// <summary>
    /// Result of that same probe; Diagnostics reports its figures only while probed still equals
    /// the current fields.
    /// </summary>
    private Firebird.ProbeResult? probeResult;
    /// <summary>
    /// When set, ShowStatus leaves the status label alone so an action's error stays visible until
    /// the next button click.
    /// </summary>
    private bool actionErrorPinned;
    /// <summary>
    /// Drives ShowStatus every 5000 ms; it is not in Controls, so Dispose releases it explicitly.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };

    public SetupForm()
    {
        Text = "Пульс Финансы — подключение Frontol";
        Width = 830; Height = 760; MinimumSize = new Size(760, 700); StartPosition = FormStartPosition.CenterScreen;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 14, AutoScroll = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        int row = 0;
        // Each call puts a caption in column 0 and the control in column 1 of the current row,
        // then advances the shared row counter, so the order of calls is the order on screen.
        void Row(string name, Control control)
        {
            layout.Controls.Add(new Label { Text = name, AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, row);
            layout.Controls.Add(control, 1, row++);
        }
        Row("Настройки Frontol", candidates);
        Row("Адрес сервиса", server);
        Row("Сервер и каталог базы", address);
        Row("Имя файла / алиас", database);
        Row("Пользователь Firebird", user);
        Row("Пароль Firebird", password);
        // UTF8 is index 0, so it is the default until a saved configuration selects another
        // charset.
        charset.Items.AddRange(["UTF8", "WIN1251"]); charset.SelectedIndex = 0; Row("Кодировка базы", charset);
        // The cast makes the item array object[]; assigning a boxed 120 still selects the item
        // because the combo box finds items by equality.
        polling.Items.AddRange([(object)60, 120, 300]); polling.SelectedItem = 120; Row("Интервал, секунд", polling);
        Row("Код из MAX", code);
        Row("Кассы", registers);
        registers.Height = 110;
        // These three rows span both columns, so they advance row by hand instead of using Row.
        layout.Controls.Add(consent, 0, row); layout.SetColumnSpan(consent, 2); row++;
        layout.Controls.Add(actions, 0, row); layout.SetColumnSpan(actions, 2); row++;
        layout.Controls.Add(status, 0, row); layout.SetColumnSpan(status, 2); row++;
        var note = new Label { AutoSize = true, MaximumSize = new Size(740, 0), Text = "Пароль вводится один раз и хранится защищённо на этом компьютере. После подключения сбор работает службой, даже если закрыть окно. Продажи и отчёты за выбранный период доступны в MAX. Для подключения нужна действующая подписка Pulse Monitor." };
        layout.Controls.Add(note, 0, row); layout.SetColumnSpan(note, 2);

        Button("Найти настройки", Find);
        Button("Выбрать INI…", SelectIni);
        Button("Проверить базу", async () => await Probe());
        Button("Сохранить настройки", SaveSettings);
        Button("Подключить", Connect);
        Button("Обновить сейчас", CollectNow);
        Button("Пауза / продолжить", Pause);
        Button("Сменить токен", Rotate);
        Button("Отключить", Disconnect);
        Button("Диагностика…", Diagnostics);
        // Picking a candidate replaces the connection fields and clears the password, probe and
        // register list, so the new database must be probed before registers can be chosen.
        candidates.SelectedIndexChanged += (_, _) =>
        {
            if (candidates.SelectedItem is not Core.ConnectionCandidate candidate) return;
            address.Text = candidate.Address; database.Text = candidate.DatabaseFile; user.Text = candidate.User; password.Clear();
            probed = null; probeResult = null; registers.Items.Clear();
        };

        try
        {
            // An AgentFault from loading is caught below and shown as a pinned message instead of
            // stopping the window from opening.
            saved = LocalFiles.Load();
            if (saved is not null)
            {
                saved.ApplyConnectionCulture();
                server.Text = saved.Server.AbsoluteUri;
                // Rebuilds the address field as host/port:path; for example, host "srv", port 3050
                // and database "C:\Data\MAIN.GDB" give "srv/3050:C:\Data\MAIN.GDB".
                address.Text = $"{saved.Database.Host}/{saved.Database.Port}:{saved.Database.Database}";
                // Keeps only the text after the last backslash or slash: "C:\Data\MAIN.GDB" gives
                // "MAIN.GDB". With no separator, the index is -1 and the +1 makes it take the
                // whole string.
                database.Text = saved.Database.Database[(saved.Database.Database.LastIndexOfAny(['\\', '/']) + 1)..];
                user.Text = saved.Database.User; password.Text = saved.Database.Password; charset.SelectedItem = saved.Database.Charset; polling.SelectedItem = saved.PollSeconds; code.Text = saved.PendingActivation?.Code ?? "";
                // Registers from the saved configuration are listed already checked, so saving
                // again without a probe keeps the same selection.
                foreach (var configured in saved.Registers) registers.Items.Add(configured, true);
                consent.Checked = saved.PilotMode;
                status.Text = "Сохранённое подключение загружено. Повторно вводить доступы не нужно.";
            }
        }
        catch (Core.AgentFault fault)
        {
            // Pinning keeps the timer from overwriting the load error with the service status.
            actionErrorPinned = true;
            status.Text = Message(fault.Code);
        }
        timer.Tick += (_, _) => ShowStatus();
        timer.Start();
        // Discovery runs automatically only on first use; a saved configuration keeps its fields
        // as loaded.
        Shown += async (_, _) => { if (saved is null) await Find(); };
    }

    /// <summary>
    /// Adds a button whose async action runs with the button row disabled. A fault code from
    /// AgentFault or ApiFault is shown as is, network and timeout exceptions become
    /// "https_unavailable", and anything else becomes "connection_failed".
    /// </summary>
    private void Button(string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true };
        actions.Controls.Add(button);
        button.Click += async (_, _) =>
        {
            actionErrorPinned = false;
            // Disabling the row blocks a second action from starting while this one runs, and also
            // makes ShowStatus skip its refresh.
            actions.Enabled = false;
            try { await action(); }
            catch (Exception exception)
            {
                var code = exception switch
                {
                    Core.AgentFault fault => fault.Code,
                    Core.ApiFault fault => fault.Code,
                    HttpRequestException or TaskCanceledException => "https_unavailable",
                    _ => "connection_failed"
                };
                actionErrorPinned = true;
                status.Text = Message(code);
                // The code is logged through TryLog, so a logging failure cannot hide the message
                // just shown.
                TryLog(code);
            }
            finally { actions.Enabled = true; }
        };
    }

    private Task Find()
    {
        // SelectedIndex -1 stops the first candidate from filling the fields by itself; the user
        // has to confirm a base.
        candidates.Items.Clear(); candidates.Items.AddRange(Discovery.Candidates()); candidates.SelectedIndex = -1;
        status.Text = candidates.Items.Count == 0 ? "Настройки не найдены. Выберите INI или заполните подключение вручную." : "Подтвердите нужную базу в списке настроек. Пароль вводится вручную.";
        return Task.CompletedTask;
    }
    private Task SelectIni()
    {
        using var dialog = new OpenFileDialog { Filter = "Настройки Frontol (*.ini)|*.ini", Title = "Выберите файл настроек Frontol" };
        // INI candidates are appended to whatever discovery already found, not swapped in for it.
        if (dialog.ShowDialog(this) == DialogResult.OK) { candidates.Items.AddRange(Core.FrontolIni.Read(dialog.FileName)); candidates.SelectedIndex = -1; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds database settings from the text fields and the chosen charset, and runs Validate
    /// before returning them.
    /// </summary>
    private Core.DatabaseSettings Settings()
    {
        var settings = Core.DatabaseSettings.ParseAddress(address.Text, database.Text, user.Text, password.Text) with { Charset = (string)charset.SelectedItem! };
        settings.Validate();
        return settings;
    }

    private async Task Probe()
    {
        // Clearing both first means a probe that throws leaves no stale match for Connect or
        // Diagnostics.
        probed = null; probeResult = null;
        var settings = Settings();
        status.Text = "Проверяю подключение…";
        var result = await new Firebird.FrontolReader(settings, false, false).Probe(CancellationToken.None);
        probed = settings; probeResult = result;
        registers.Items.Clear();
        foreach (var register in result.Registers)
            registers.Items.Add(register, saved?.Database.LocationIdentity() == settings.LocationIdentity() && saved.Registers.Any(r => r.ExternalId == register.ExternalId) || result.Registers.Length == 1);
        status.Text = "Подключение проверено. Выберите кассы для передачи продаж в Пульс.";
    }

    /// <summary>
    /// Validates the form, activates once if needed, makes the server's register scope match the
    /// selection, saves the result and starts the service.
    /// </summary>
    private async Task Connect()
    {
        var settings = Settings();
        var endpoint = new Uri(server.Text.Trim());
        var activationCode = code.Text.Trim();
        // Entering a code while already bound means rebinding, which needs a confirmation whose
        // default answer is No.
        var bindingChanged = saved?.Binding is not null && activationCode.Length > 0;
        if (bindingChanged && MessageBox.Show(this, "Подключить этот компьютер по введённому коду из MAX? Локальная привязка будет заменена только после успешной активации. Настройки базы и сохранённые данные останутся.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Activation is needed when there is no binding yet, or when the user confirmed a rebind.
        var mustActivate = saved?.Binding is null || bindingChanged;
        if (mustActivate && !Regex.IsMatch(activationCode, "^[A-Z2-9]{12}$")) throw new Core.AgentFault("code_required");
        // A bound configuration cannot move to another server or database location; that needs a
        // disconnect first.
        if (saved?.Binding is not null && (saved.Server != endpoint || saved.Database.LocationIdentity() != settings.LocationIdentity())) throw new Core.AgentFault("identity_mismatch");
        if (probed != settings) await Probe();
        var selected = registers.CheckedItems.Cast<Core.Register>().ToArray();
        if (selected.Length == 0 || !consent.Checked) throw new Core.AgentFault("consent_required");
        // With nothing saved, a default configuration is built with 120-second polling and no
        // binding; the form values overlay it on the next line.
        var baseConfiguration = saved ?? new Core.AgentConfiguration(endpoint, settings, selected, null, null, null, 120, false, false, null, null);
        var configuration = baseConfiguration with
        {
            Server = endpoint, Database = settings, Registers = selected, PollSeconds = (int)polling.SelectedItem!,
            Paused = false, PilotMode = true, ConnectionCulture = CultureInfo.CurrentCulture.Name
        };
        // An unbound install prepares identity from the new configuration, while a bound one keeps
        // preparing from the persisted configuration; only the resulting namespace is carried
        // over.
        var prepared = (saved?.Binding is null ? configuration : saved).PrepareIdentity();
        configuration = configuration with { LocalIdentityNamespace = prepared.LocalIdentityNamespace };
        var serviceWasRunning = ServiceIsRunning();
        // The service is stopped before files change and is restored in the catch below if this
        // fails.
        await StopService();
        try
        {
            if (saved != prepared)
            {
                LocalFiles.Save(prepared);
                saved = prepared;
            }
            using var api = new Core.ApiClient(endpoint);
            if (mustActivate)
            {
                // At most two passes: the catch filter lets only the first ApiFault retry, and
                // only when the configuration can be migrated, so a second failure propagates.
                for (var attempt = 0;; ++attempt)
                {
                    var identity = configuration.ActivationDatabaseIdentity();
                    // A pending activation with the same code and database identity is reused with
                    // its nonce, so a retry resends the same request; any change creates a new
                    // nonce.
                    if (configuration.PendingActivation is not { } existingActivation || existingActivation.Code != activationCode || existingActivation.DatabaseIdentity != identity)
                    {
                        configuration = configuration with
                        {
                            PendingActivation = new Core.Activation(1, activationCode, Core.Wire.Nonce(), identity, "6.28 compatible schema", "0.3.2", false)
                        };
                    }
                    // For a rebind the base is still saved, so the old binding stays on disk next
                    // to the pending activation until the server accepts the code.
                    var pending = (saved?.Binding is null ? configuration : saved) with { LocalIdentityNamespace = configuration.LocalIdentityNamespace, PendingActivation = configuration.PendingActivation };
                    // The pending activation is persisted before the request is sent.
                    LocalFiles.Save(pending);
                    saved = pending;
                    try
                    {
                        var activatedBinding = await api.Activate(configuration.PendingActivation!, CancellationToken.None);
                        configuration = (configuration with
                        {
                            Binding = activatedBinding, PendingActivation = null, PendingRotation = null
                        }).PrepareIdentity();
                        LocalFiles.Save(configuration);
                        saved = configuration;
                        code.Clear();
                        break;
                    }
                    catch (Core.ApiFault fault) when (attempt == 0)
                    {
                        if (configuration.TryUpgradeUnresolvedLocalIdentityAfterConflict(fault.Code) is not { } migratedConfiguration) throw;
                        configuration = migratedConfiguration;
                    }
                }
            }
            // The binding comes either from the activation just made or, without activation, from
            // the saved configuration that configuration was derived from.
            var binding = configuration.Binding!;
            var remote = await api.Status(binding.AccessToken);
            // The server must report the same source, installation and write epoch as the local
            // binding; otherwise nothing more is sent.
            if (remote.SourceId != binding.SourceId || remote.InstallationId != binding.InstallationId || remote.WriteEpoch != binding.WriteEpoch) throw new Core.AgentFault("identity_mismatch");
            // Registers are compared as sorted (ExternalId, Name) pairs. For example, remote
            // {(1,"A")} and selected {(1,"A"),(2,"B")} differ, so a scope is sent with the remote
            // ScopeVersion plus one, 4 if the remote value is 3.
            if (!remote.Registers.Select(r => (r.ExternalId, r.Name)).Order().SequenceEqual(selected.Select(r => (r.ExternalId, r.Name)).Order()))
                await api.Scope(new Core.Scope(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, remote.ScopeVersion + 1, true, "1", selected), binding.AccessToken);
            LocalFiles.Save(configuration);
            saved = configuration;
            StartService();
            status.Text = "Подключено. Служба начала загрузку; отчёты доступны в MAX. Это окно можно закрыть.";
        }
        catch
        {
            // The service is restarted only if it was running before this action; a restart
            // failure is logged, and the original exception is rethrown for the button wrapper.
            if (serviceWasRunning)
            {
                try { StartService(); }
                catch { TryLog("service_resume_failed"); }
            }
            throw;
        }
    }

    /// <summary>
    /// Checks and saves connection settings without activating; the service is stopped for the save
    /// and started again only if a binding exists.
    /// </summary>
    private async Task SaveSettings()
    {
        var settings = Settings();
        if (probed != settings) await Probe();
        var selected = registers.CheckedItems.Cast<Core.Register>().ToArray();
        if (selected.Length == 0 || !consent.Checked) throw new Core.AgentFault("consent_required");
        var endpoint = new Uri(server.Text.Trim());
        var current = saved ?? new Core.AgentConfiguration(endpoint, settings, selected, null, null, null, 120, false, false, null, null);
        if (current.Binding is not null && (current.Server != endpoint || current.Database.LocationIdentity() != settings.LocationIdentity())) throw new Core.AgentFault("identity_mismatch");
        current = (current with
        {
            Server = endpoint, Database = settings, Registers = selected, PollSeconds = (int)polling.SelectedItem!,
            PilotMode = true, ConnectionCulture = CultureInfo.CurrentCulture.Name
        }).PrepareIdentity();
        await StopService();
        LocalFiles.Save(current); saved = current;
        if (current.Binding is not null) StartService();
        status.Text = current.Binding is null ? "Настройки сохранены защищённо. Введите код из MAX и нажмите «Подключить»." : "Настройки сохранены. Служба возобновила обмен.";
    }

    /// <summary>
    /// Requires a binding in the configuration on disk, not in the form, then stops and starts the
    /// service.
    /// </summary>
    private async Task CollectNow()
    {
        var configuration = LocalFiles.Load() ?? throw new Core.AgentFault("pairing_required");
        if (configuration.Binding is null) throw new Core.AgentFault("pairing_required");
        await StopService();
        StartService();
        status.Text = "Обмен запущен с сохранёнными настройками. Результат появится в MAX.";
    }

    /// <summary>
    /// Flips Paused in the configuration read from disk, not in the form state; the service is not
    /// stopped or started here.
    /// </summary>
    private Task Pause()
    {
        var configuration = LocalFiles.Load() ?? throw new Core.AgentFault("pairing_required");
        LocalFiles.Save(configuration with { Paused = !configuration.Paused }); saved = configuration with { Paused = !configuration.Paused };
        status.Text = saved.Paused ? "Локальная пауза сохранена. Очередь остаётся на компьютере." : "Сбор возобновится при следующем цикле службы.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the device access token while keeping source, installation and write epoch.
    /// </summary>
    private async Task Rotate()
    {
        var config = LocalFiles.Load() ?? throw new Core.AgentFault("pairing_required");
        var binding = config.Binding ?? throw new Core.AgentFault("pairing_required");
        var serviceWasRunning = ServiceIsRunning();
        await StopService();
        try
        {
            // An unfinished rotation left on disk is reused with its id and nonce; otherwise a new
            // one is made and saved before the request.
            var pending = config.PendingRotation ?? new Core.Rotation(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, Guid.NewGuid(), Core.Wire.Nonce());
            config = config with { PendingRotation = pending };
            LocalFiles.Save(config);
            using var api = new Core.ApiClient(config.Server);
            var result = await api.Rotate(pending, binding.AccessToken, CancellationToken.None);
            if (result.SourceId != binding.SourceId || result.InstallationId != binding.InstallationId || result.WriteEpoch != binding.WriteEpoch) throw new Core.AgentFault("identity_mismatch");
            // Only the access token of the binding changes, and the pending rotation is cleared in
            // the same save.
            config = config with { Binding = binding with { AccessToken = result.AccessToken }, PendingRotation = null };
            LocalFiles.Save(config); saved = config;
        }
        catch
        {
            if (serviceWasRunning) { try { StartService(); } catch { TryLog("service_resume_failed"); } }
            throw;
        }
        // After a successful rotation, the service is started whether or not it was running
        // before.
        StartService();
        status.Text = "Токен устройства заменён.";
    }

    private async Task Disconnect()
    {
        if (MessageBox.Show(this, "Отозвать это устройство? История в Пульсе и локальная очередь сохранятся.", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        var configuration = LocalFiles.Load() ?? throw new Core.AgentFault("pairing_required");
        if (configuration.Binding is not { } binding) throw new Core.AgentFault("pairing_required");
        // The service stays stopped after this action, and the configuration on disk ends up with
        // Paused set.
        await StopService();
        configuration = configuration.PrepareIdentity();
        LocalFiles.Save(configuration);
        saved = configuration;
        using var api = new Core.ApiClient(configuration.Server);
        try { await api.Disconnect(new Core.Owned(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch), binding.AccessToken); }
        catch (Core.ApiFault fault) when (fault.Code == "token_revoked") { }
        // The queue data in the configuration is kept; only the binding, pending requests and the
        // running state are reset.
        saved = configuration with { Binding = null, PendingActivation = null, PendingRotation = null, Paused = true };
        LocalFiles.Save(saved);
        status.Text = "Устройство отключено. Для перепривязки получите новый код в MAX.";
    }

    private Task Diagnostics()
    {
        // Writes a zip with environment data, a re-serialized status file and filtered agent logs.
        using var save = new SaveFileDialog { Filter = "Диагностика (*.zip)|*.zip", FileName = "pulse-frontol-diagnostics.zip" };
        if (save.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
        using var stream = new FileStream(save.FileName, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // Each entry is written as UTF-8, and the writer is disposed right away so the entry is
        // closed before the next one is created.
        void Add(string name, string content) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8); writer.Write(content); }
        var current = false;
        // Probe figures count as current only if the current fields still equal the probed
        // settings; a Settings AgentFault leaves this false, but other exceptions propagate.
        try { current = probeResult is not null && probed == Settings(); } catch (Core.AgentFault) { }
        Add("environment.json", Core.Wire.Serialize(new
        {
            AgentVersion = "0.3.2", Profile = Firebird.FrontolPilotMapping.Profile, OsVersion = Environment.OSVersion.Version.ToString(),
            Architecture = RuntimeInformation.ProcessArchitecture.ToString(), RuntimeVersion = Environment.Version.ToString(),
            EngineVersion = current ? probeResult?.EngineVersion : null, NetworkProtocol = current ? probeResult?.NetworkProtocol : null,
            ElapsedMilliseconds = current ? probeResult?.ElapsedMilliseconds : null, QueryCount = current ? probeResult?.QueryCount : null,
            Redacted = true, ProbeCurrent = current, ReceiptsIncluded = false, Reason = "user_reported"
        }));
        // The status file is parsed into LocalStatus and serialized again, so only that type's
        // fields reach the archive.
        if (File.Exists(LocalFiles.StatusPath)) Add("status.json", Core.Wire.Serialize(Core.Wire.Parse<Core.LocalStatus>(File.ReadAllText(LocalFiles.StatusPath))));
        // Only log lines made of a timestamp-like token, one space and a lowercase code of 1 to 64
        // characters are kept, such as "… database_unavailable"; any other line is dropped.
        foreach (var file in Directory.GetFiles(LocalFiles.DirectoryPath, "agent.log*")) Add(Path.GetFileName(file), string.Join('\n', File.ReadLines(file).Where(line => Regex.IsMatch(line, "^[0-9T:.Z-]+ [a-z_]{1,64}$"))));
        status.Text = "Диагностика сохранена. Пароли, токены и чеки в неё не включены.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once if the service is already stopped; otherwise it waits up to 45 s on a pool
    /// thread so the window keeps responding. A timeout exception reaches the button wrapper as
    /// "connection_failed".
    /// </summary>
    private static async Task StopService()
    {
        using var service = new System.ServiceProcess.ServiceController(LocalFiles.ServiceName);
        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) return;
        service.Stop(); await Task.Run(() => service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45)));
    }

    private static bool ServiceIsRunning()
    {
        using var service = new System.ServiceProcess.ServiceController(LocalFiles.ServiceName);
        return service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
    }

    /// <summary>
    /// Starts the service only from Stopped and does not wait for it to run; start-pending or
    /// running states are left as they are.
    /// </summary>
    private static void StartService()
    {
        using var service = new System.ServiceProcess.ServiceController(LocalFiles.ServiceName);
        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) service.Start();
    }

    private void ShowStatus()
    {
        // No refresh while an error is pinned, an action is running or the status file is missing.
        if (actionErrorPinned || !actions.Enabled || !File.Exists(LocalFiles.StatusPath)) return;
        try
        {
            var current = Core.Wire.Parse<Core.LocalStatus>(File.ReadAllText(LocalFiles.StatusPath));
            var queue = current.QueueStateKnown ? $"пакетов в очереди: {current.PendingBatches}; архив проблем: {current.ArchivedBatches}" : "состояние очереди требует обновления";
            // For "attention_required", the message comes from ErrorCode when present; for
            // example, ErrorCode "queue_full" shows the full-queue text with the last read time
            // and queue counts.
            status.Text = $"{Message(current.State == "attention_required" ? current.ErrorCode ?? current.State : current.State)}\nПоследнее чтение: {current.LastSuccessfulCollectionAt?.ToLocalTime().ToString() ?? "ещё не выполнено"}; {queue}.";
        }
        catch (Exception exception) when (exception is IOException or JsonException or Core.AgentFault) { }
    }

    /// <summary>
    /// Any code not listed falls to the last arm, which appends the raw code, for example for
    /// "connection_failed".
    /// </summary>
    private static string Message(string code) => code switch
    {
        "mapping_required" or "mapping_not_verified" => "Сбор ещё не разрешён на сервере. Обратитесь в поддержку Пульса.",
        "unsupported_schema" => "Версия или структура базы Frontol пока не поддерживается. Обратитесь в поддержку Пульса.",
        "working" => "Служба работает.",
        "importing" => "Загружаю историю; прогресс сохранён.",
        "database_unavailable" => "Не удалось прочитать базу Frontol. Проверьте доступ к Firebird; настройки сохранены.",
        "offline" or "https_unavailable" => "Нет связи с Пульсом. Проверьте интернет; очередь сохранена.",
        "installation_required" or "storage_permissions" => "Требуется установка или восстановление установки агента.",
        "paused" => "Сбор на паузе.",
        "subscription_required" or "access_paused" => "Сбор приостановлен. Проверьте подписку и статус магазина в MAX.",
        "pairing_required" or "token_revoked" or "stale_epoch" => "Требуется перепривязка: получите новый код в MAX.",
        "code_used" or "code_required" or "invalid_code" => "Введите действующий код подключения из MAX.",
        "code_consumed" => "Этот код уже использован другим запросом. В MAX откройте настройки нужного магазина и получите код подключения заново.",
        "source_already_registered" => "Эта база уже зарегистрирована в Пульсе. В MAX откройте существующий магазин: Сервисы → магазин Frontol → Настройки → Подключение → Подключить заново. Не создавайте ещё один магазин для той же базы. Если это отдельная касса, обратитесь в поддержку.",
        "subscription_limit_reached" => "Превышен лимит касс вашей подписки. Выберите меньше касс или подайте заявку на индивидуальные условия в поддержку Пульса.",
        "probe_required" => "Сначала проверьте подключение к выбранной базе.",
        "consent_required" => "Выберите кассы и подтвердите передачу данных.",
        "identity_mismatch" => "Подключение к базе изменилось. Отключите устройство и выполните перепривязку.",
        "outbox_limit" or "queue_full" => "Очередь заполнена. Сбор остановлен; сохранённые пакеты не удалены.",
        "outbox_corrupt" => "Локальная очередь повреждена. Сохраните каталог агента и обратитесь в поддержку.",
        _ => "Не удалось завершить действие. Проверьте настройки и связь. Код: " + code
    };

    /// <summary>
    /// Logging failures are swallowed so they never replace the error being reported.
    /// </summary>
    private static void TryLog(string code)
    {
        try { LocalFiles.Log(code); }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
