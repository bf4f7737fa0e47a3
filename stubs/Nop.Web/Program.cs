// Stand-in for nopCommerce's web application: loads the plug-in from its folder as nopCommerce does,
// keeps the store in memory and does the host's part of the plug-in's jobs, no more.
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Themes;

// Starts a web host for one plug-in. It reads plugin.json from the plug-in folder and loads the
// plug-in assembly and any dependency DLL found in that folder. It then registers the host
// services, each ISettings class loaded for the current store, each IConsumer<T> implementation
// and the plug-in's startups. Finally it seeds a single store with its data, runs the startups'
// Configure and the route providers by descending priority, and serves.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var storeUrl = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/') + "/";
builder.WebHost.UseUrls(storeUrl);

//the plug-in: its description and its assembly, from its folder
var pluginFolder = Path.Combine(builder.Environment.ContentRootPath, "Modules", "Payments.SwissQRBillPayment");
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(Path.Combine(pluginFolder, "plugin.json")));
AssemblyLoadContext.Default.Resolving += (context, name) =>
    File.Exists(Path.Combine(pluginFolder, name.Name + ".dll")) ? context.LoadFromAssemblyPath(Path.Combine(pluginFolder, name.Name + ".dll")) : null;
var pluginAssembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.AssemblyFileName));
var types = new[] { typeof(BasePlugin).Assembly, pluginAssembly }.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();

var services = builder.Services;
services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .AddApplicationPart(pluginAssembly).AddRazorRuntimeCompilation();
services.AddHttpContextAccessor();
services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
// Repositories are in-memory singletons in this stub, so all data lasts only while the process
// runs. nopCommerce stores its entities in a database.
services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
services.AddSingleton<INopFileProvider>(new NopFileProvider(builder.Environment.ContentRootPath));
services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
// Only these two permissions are granted, whatever the customer. nopCommerce's permission service
// checks them against the customer's roles.
services.AddSingleton<IPermissionService>(new PermissionService
{
    GrantedPermissions = { StandardPermissionProvider.ManageOrders, StandardPermissionProvider.ManagePaymentMethods }
});
services.AddScoped<IAddressService, AddressService>();
services.AddScoped<ICountryService, CountryService>();
services.AddScoped<ICurrencyService, CurrencyService>();
services.AddScoped<ICustomerService, CustomerService>();
services.AddScoped<IEmailAccountService, EmailAccountService>();
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<IGenericAttributeService, GenericAttributeService>();
services.AddScoped<ILanguageService, LanguageService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<ILocalizedEntityService, LocalizedEntityService>();
services.AddScoped<Nop.Services.Logging.ILogger, Logger>();
services.AddScoped<IMessageTemplateService, MessageTemplateService>();
services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IOrderService, OrderService>();
services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
services.AddScoped<IPriceCalculationService, PriceCalculationService>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<IStoreContext, StoreContext>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IThemeContext, ThemeContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<IWorkContext, WorkContext>();
services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();

//the settings, loaded for the current store
foreach (var type in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
    services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>()
        .LoadSettingAsync(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0).Result);

//the event consumers
foreach (var type in types)
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

//the plug-in's own services and the plug-in itself, with its description
var startups = types.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);
var pluginType = types.Single(typeof(BasePlugin).IsAssignableFrom);
services.AddScoped(provider =>
{
    var plugin = (BasePlugin)ActivatorUtilities.CreateInstance(provider, pluginType);
    plugin.PluginDescriptor = descriptor;
    return plugin;
});

var app = builder.Build();
EngineContext.Create(app.Services);
Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "Logs"));
await SeedAsync(app.Services, storeUrl);

foreach (var startup in startups)
    startup.Configure(app);
app.UseRouting();
foreach (var routeProvider in types.Where(typeof(IRouteProvider).IsAssignableFrom).Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
    routeProvider.RegisterRoutes(app);

app.Run();

//one store, its languages, currencies, countries, e-mail account and its admin customer, who also shops
static async Task SeedAsync(IServiceProvider services, string storeUrl)
{
    await services.GetRequiredService<IRepository<Store>>().InsertAsync(new Store { Name = "Demo store", Url = storeUrl });
    var languages = new[] { new Language { Name = "English", LanguageCulture = "en-US" }, new Language { Name = "Deutsch", LanguageCulture = "de-CH" } };
    await services.GetRequiredService<IRepository<Language>>().InsertAsync(languages);
    await services.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(new[]
    {
        new LocaleStringResource { LanguageId = languages[0].Id, ResourceName = "Admin.Common.Select", ResourceValue = "Select" },
        new LocaleStringResource { LanguageId = languages[1].Id, ResourceName = "Admin.Common.Select", ResourceValue = "Auswählen" }
    });
    await services.GetRequiredService<IRepository<Currency>>().InsertAsync(new[]
    {
        new Currency { CurrencyCode = "CHF", Rate = 1M },
        new Currency { CurrencyCode = "EUR", Rate = 0.95M },
        new Currency { CurrencyCode = "USD", Rate = 1.25M }
    });
    await services.GetRequiredService<IRepository<Country>>().InsertAsync(new[]
    {
        new Country { Name = "Switzerland", TwoLetterIsoCode = "CH" },
        new Country { Name = "Liechtenstein", TwoLetterIsoCode = "LI" },
        new Country { Name = "Germany", TwoLetterIsoCode = "DE" }
    });
    var emailAccount = new EmailAccount { Email = "shop@example.com" };
    await services.GetRequiredService<IRepository<EmailAccount>>().InsertAsync(emailAccount);
    await services.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer { Email = "admin@example.com", FirstName = "Anna", LastName = "Admin" });

    using var scope = services.CreateScope();
    await scope.ServiceProvider.GetRequiredService<ISettingService>().SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });
}

public partial class Program
{
}
