/*
 * Starts the application: builds a generic host, works out the connection string and registers
 * data, application and screen services, then shows the main window before any dialog can open.
 * Once the host's background services are started off the UI thread, it creates the database if
 * needed, upgrades the schema and checks the licence. From those results it opens the licence,
 * connection-settings or login screen, in that order of priority. StartupCompleted turns true only
 * after that navigation. OnExit stops the host with a five-second limit and disposes it.
 */
using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Security;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;
using ZalbeTix.Data.Services.Efatura;
using ZalbeTix.Data.Services.Sms;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF;

/// <summary>Açılış: host, servis kayıtları, ana pencere, veritabanı + şema, lisans → giriş.</summary>
public partial class App : Application
{
    /// <summary>Lisans denetimi atlanmaz: bu değer her zaman false.</summary>
    public static bool LicenseSkipped => false;

    /// <summary>Açılış işi (şema + lisans denetimi) bitti mi — lisans bekçisi bunu bekler.</summary>
    public static bool StartupCompleted { get; private set; }

    /// <summary>Açılışta veritabanı/şema hatası; bağlantı ekranı gösterir.</summary>
    public static string? SchemaError { get; private set; }

    /// <summary>
    /// Set once in OnStartup right after the host is built, so it stays null until then; OnExit
    /// checks for null before using it.
    /// </summary>
    public static IHost? AppHost { get; private set; }

    /// <summary>
    /// Because the method is async void, control goes back to WPF at the first await, and the
    /// window is already shown by then. Every step after an await resumes on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The content root is the executable's folder, so appsettings is read from beside the
        // program whatever the working directory is.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = e.Args,
        });

        // Kayıtlı bağlantı (override) appsettings'teki bağlantıdan önce gelir.
        ConnectionBootstrap.ImportSeed();
        // If reading the saved override or unprotecting the configured string throws, cs becomes
        // empty. That later sets SchemaError and skips every database step.
        string cs;
        try
        {
            cs = ConnectionBootstrap.ReadOverride()
                 ?? SecretProtector.Unprotect(builder.Configuration.GetConnectionString("DefaultConnection") ?? string.Empty);
        }
        catch { cs = string.Empty; }

        var s = builder.Services;
        // The factory is built once, with the string resolved at startup.
        s.AddSingleton<IDbConnectionFactory>(new SqlConnectionFactory(cs));
        s.AddSingleton<LocalSchemaUpgrader>();

        // Veri servisleri
        s.AddSingleton<IHardwareIdProvider, HardwareIdProvider>();
        s.AddSingleton<ILicenseService, LicenseService>();
        s.AddSingleton<IAppSettingsService, AppSettingsService>();
        s.AddSingleton<IAuthService, AuthService>();
        s.AddSingleton<IConnectionHealthService, DbConnectionHealthService>();
        s.AddSingleton<IUserService, UserService>();
        s.AddSingleton<ICustomerService, CustomerService>();
        s.AddSingleton<ICatalogService, CatalogService>();
        s.AddSingleton<IStockService, StockService>();
        s.AddSingleton<ISupplierService, SupplierService>();
        s.AddSingleton<IFollowUpService, FollowUpService>();
        s.AddSingleton<IServiceTicketService, ServiceTicketService>();
        s.AddSingleton<IQuoteService, QuoteService>();
        s.AddSingleton<IIssuedInvoiceService, IssuedInvoiceService>();
        s.AddSingleton<IReportService, ReportService>();
        s.AddSingleton<IShellStatsService, ShellStatsService>();
        s.AddSingleton<IVehicleCatalogService, VehicleCatalogService>();
        s.AddSingleton<IHizliEfaturaClient, HizliEfaturaClient>();
        s.AddSingleton<IInvoiceIssuer, HizliInvoiceIssuer>();
        s.AddSingleton<IEfaturaService, EfaturaService>();
        s.AddSingleton<ISmsService, SmsService>();   // gönderici SmsService'in kendi haritasında

        // Uygulama servisleri
        s.AddSingleton<IOnlineLicenseClient, OnlineLicenseClient>();
        s.AddSingleton<INavigationService, NavigationService>();
        s.AddSingleton<IInvoiceFlow, InvoiceFlow>();
        // Registered as a singleton first, and the hosted-service registration resolves that same
        // instance. Classes that inject the type therefore get the running service
        // (LicenseViewModel calls the watchdog's TryRefreshAsync).
        s.AddSingleton<FollowUpScheduler>();
        s.AddHostedService(sp => sp.GetRequiredService<FollowUpScheduler>());
        s.AddSingleton<LicenseWatchdog>();
        s.AddHostedService(sp => sp.GetRequiredService<LicenseWatchdog>());
        // Registered only as a hosted service, so it cannot be injected by its own type.
        s.AddHostedService<UpdateCheckService>();

        // Kabuk ve ekranlar
        s.AddSingleton<MainWindowViewModel>();
        // A singleton, so the instance resolved below is the same window that becomes
        // Application.MainWindow.
        s.AddSingleton<MainWindow>();
        // Screen view models are transient: each resolve builds a new instance with fresh state.
        s.AddTransient<LoginViewModel>();
        s.AddTransient<ConnectionSettingsViewModel>();
        s.AddTransient<LicenseViewModel>();
        s.AddTransient<ServiceDashboardViewModel>();
        s.AddTransient<CustomersViewModel>();
        s.AddTransient<QuotesViewModel>();
        s.AddTransient<FollowUpsViewModel>();
        s.AddTransient<CatalogViewModel>();
        s.AddTransient<ReportsViewModel>();
        s.AddTransient<EfaturaInboxViewModel>();
        s.AddTransient<IssuedInvoicesViewModel>();
        s.AddTransient<SuppliersViewModel>();
        s.AddTransient<UsersViewModel>();
        s.AddTransient<SettingsViewModel>();
        // İş emri editörü: (ticketId, customerId) + DI'dan gelen servisler. CreateFactory null argümana izin verir.
        var editor = ActivatorUtilities.CreateFactory(typeof(ServiceTicketEditorViewModel), new[] { typeof(int?), typeof(int?) });
        // CreateFactory runs once, outside the lambda. On each call the editor's other constructor
        // parameters are resolved from sp, the root provider, because this registration is a
        // singleton.
        s.AddSingleton<Func<int?, int?, ServiceTicketEditorViewModel>>(sp =>
            (ticketId, customerId) => (ServiceTicketEditorViewModel)editor(sp, new object?[] { ticketId, customerId }));

        var host = builder.Build();
        AppHost = host;

        // Runs before the main window is resolved and shown.
        ThemeService.ApplySaved();

        // Ana pencere her diyalogdan önce: diyaloglar onu sahip olarak kullanır.
        var window = host.Services.GetRequiredService<MainWindow>();
        window.DataContext = host.Services.GetRequiredService<MainWindowViewModel>();
        MainWindow = window;
        window.Show();

        // Arka plan servisleri UI bağlamı dışında başlar; UI işlerini kendi Dispatcher çağrılarıyla yaparlar.
        await Task.Run(() => host.StartAsync());

        var nav = host.Services.GetRequiredService<INavigationService>();
        var log = host.Services.GetRequiredService<ILogger<App>>();

        // Veritabanı (yoksa oluştur) + şema. Oluşturma hatası son değil: SQL Server geç açılabilir, yükseltici bekler.
        bool dbOk = false;
        // With no connection string, neither the database nor the schema step runs, and dbOk stays
        // false.
        if (string.IsNullOrWhiteSpace(cs))
            SchemaError = "SQL bağlantısı ayarlanmamış.";
        else
        {
            string? bootError;
            // A failed or throwing database creation only produces a warning, and the schema
            // upgrader still runs.
            try { var (ok, msg) = await DatabaseBootstrap.EnsureDatabaseAsync(cs); bootError = ok ? null : msg; }
            catch (Exception ex) { bootError = ex.Message; }
            if (bootError != null) log.LogWarning("Veritabanı oluşturulamadı: {Error}", bootError);

            var upgrader = host.Services.GetRequiredService<LocalSchemaUpgrader>();
            dbOk = await upgrader.EnsureSchemaAsync();
            // Example: an upgrader error "A" and a creation error "B" give "A (B)"; with no
            // upgrader error the default text comes first.
            if (!dbOk) SchemaError = (upgrader.LastError ?? "Veritabanı şeması hazırlanamadı.")
                                     + (bootError is null ? "" : " (" + bootError + ")");
        }

        // Lisans denetimi önce: izin yoksa ya da doğrulama anahtarı bozuksa, veritabanı ne olursa olsun lisans ekranı.
        var license = host.Services.GetRequiredService<ILicenseService>();
        // The licence comes first: a disallowed licence or a broken key opens the licence screen
        // even when the database failed. The connection screen opens only when the licence passes.
        if (!(license.Check().IsAllowed && LicenseVerifier.IsKeyIntact()))
            nav.NavigateTo<LicenseViewModel>();
        else if (!dbOk)
            nav.NavigateTo<ConnectionSettingsViewModel>();
        else
            nav.NavigateTo<LoginViewModel>();
        // Set last, after the first screen has been chosen.
        StartupCompleted = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (AppHost is { } host)
        {
            // Blocks for at most five seconds. Any exception from stopping is ignored so the host
            // is still disposed and the exit goes on.
            try { host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult(); } catch { }
            host.Dispose();
        }
        base.OnExit(e);
    }
}
