// Stand-in for nopCommerce's store services: in-memory implementations of the interfaces the plug-in calls.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Events;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Themes;

namespace Nop.Core
{
    public class StoreContext : IStoreContext
    {
        private const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IRepository<Store> _storeRepository;
        private readonly IWorkContext _workContext;

        public StoreContext(IGenericAttributeService genericAttributeService, IRepository<Store> storeRepository, IWorkContext workContext)
        {
            _genericAttributeService = genericAttributeService;
            _storeRepository = storeRepository;
            _workContext = workContext;
        }

        /// <summary>
        /// Always the first store, or null when there is none; nopCommerce picks the store whose
        /// host matches the request and throws when no store can be loaded.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_storeRepository.Table.FirstOrDefault());

        /// <summary>
        /// The store the admin edits settings for; 0 (all stores) where there is only one store
        /// </summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_storeRepository.Table.Count() < 2)
                return 0;

            var storeId = await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(), StoreScopeAttribute);
            return _storeRepository.Table.Any(s => s.Id == storeId) ? storeId : 0;
        }
    }

    /// <summary>
    /// The store's one customer (its admin, who also shops), with the language and currency chosen
    /// </summary>
    public class WorkContext : IWorkContext
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Language> _languageRepository;

        public WorkContext(IRepository<Currency> currencyRepository, IRepository<Customer> customerRepository, IRepository<Language> languageRepository)
        {
            _currencyRepository = currencyRepository;
            _customerRepository = customerRepository;
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// Always the first customer; nopCommerce finds the customer from the signed-in user or the
        /// guest cookie.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(_customerRepository.Table.FirstOrDefault());

        /// <summary>
        /// Always null; nopCommerce gives the vendor linked to the current customer.
        /// </summary>
        public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var languages = _languageRepository.Table.Where(l => l.Published).ToList();
            return languages.FirstOrDefault(l => l.Id == customer?.LanguageId) ?? languages.FirstOrDefault();
        }

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var currencies = _currencyRepository.Table.Where(c => c.Published).ToList();
            return currencies.FirstOrDefault(c => c.Id == customer?.CurrencyId) ?? currencies.FirstOrDefault();
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The URL of the store as the request reached it
        /// </summary>
        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext.Request;
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }
}

namespace Nop.Core.Caching
{
    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters));

        /// <summary>
        /// Every result stays cached for good; nopCommerce's cache lets an entry expire after the
        /// key's cache time and does not cache at all when that time is zero.
        /// </summary>
        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) =>
            Task.FromResult((T)_items.GetOrAdd(key.Key, _ => acquire()));

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Files below the application's content root
    /// </summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string root)
        {
            _root = root;
        }

        public string MapPath(string path) => Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

        public string Combine(params string[] paths) => Path.Combine(paths);

        public bool FileExists(string filePath) => File.Exists(filePath);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true) =>
            Directory.Exists(directoryPath)
                ? Directory.EnumerateFiles(directoryPath, searchPattern, topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
                : Enumerable.Empty<string>();

        public string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true) =>
            EnumerateFiles(directoryPath, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern, topDirectoryOnly).ToArray();

        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(filePath, bytes);
    }
}

namespace Nop.Services.Common
{
    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_addressRepository.Table.FirstOrDefault(a => a.Id == addressId));
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            // The key is compared with case; nopCommerce matches attribute keys ignoring case.
            var attribute = _genericAttributeRepository.Table.FirstOrDefault(a => a.KeyGroup == entity.GetType().Name
                && a.EntityId == entity.Id && a.Key == key && a.StoreId == storeId);
            return Task.FromResult(attribute == null
                ? defaultValue
                : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value));
        }
    }
}

namespace Nop.Services.Customers
{
    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;

        public CustomerService(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(_customerRepository.Table.FirstOrDefault(c => c.Id == customerId));
    }
}

namespace Nop.Services.Catalog
{
    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// Rounds to the hundredth, as every currency of the store is kept in hundredths
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }
}

namespace Nop.Services.Directory
{
    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        /// <summary>
        /// Sorts by name only; nopCommerce sorts by display order first, then by name.
        /// </summary>
        public Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
            Task.FromResult<IList<Country>>(_countryRepository.Table.Where(c => showHidden || c.Published).OrderBy(c => c.Name).ToList());

        public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(_countryRepository.Table.FirstOrDefault(c => c.Id == countryId));
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0) =>
            Task.FromResult<IList<Currency>>(_currencyRepository.Table.Where(c => showHidden || c.Published).ToList());

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(_currencyRepository.Table.FirstOrDefault(c => c.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase)));

        /// <summary>
        /// A zero rate gives zero here; nopCommerce leaves the amount unchanged when the rate is
        /// zero.
        /// </summary>
        public decimal ConvertCurrency(decimal amount, decimal exchangeRate) => amount * exchangeRate;
    }
}

namespace Nop.Services.Events
{
    /// <summary>
    /// Hands an event to every registered consumer of its type
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// An exception from one consumer stops the rest and reaches the caller; nopCommerce
        /// catches and logs each consumer's exception and goes on to the next.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Logging
{
    public class Logger : ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger<Logger> _logger;

        public Logger(Microsoft.Extensions.Logging.ILogger<Logger> logger)
        {
            _logger = logger;
        }

        public Task WarningAsync(string message, Exception exception = null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, exception, "{Message}", message);
            return Task.CompletedTask;
        }

        public Task ErrorAsync(string message, Exception exception = null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    public record NotifyData(string Type, string Message, bool Encode);

    /// <summary>
    /// Notifications kept in TempData until a page shows them
    /// </summary>
    public class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void PrepareTempData(string type, string message, bool encode)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var messages = tempData.TryGetValue(NopHttpDefaults.NotificationListKey, out var json)
                ? JsonSerializer.Deserialize<List<NotifyData>>((string)json)
                : new List<NotifyData>();
            messages.Add(new NotifyData(type, message, encode));
            tempData[NopHttpDefaults.NotificationListKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => PrepareTempData("success", message, encode);

        public void WarningNotification(string message, bool encode = true) => PrepareTempData("warning", message, encode);

        public void ErrorNotification(string message, bool encode = true) => PrepareTempData("error", message, encode);
    }

    public class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
        {
            _emailAccountRepository = emailAccountRepository;
        }

        public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) =>
            Task.FromResult(_emailAccountRepository.Table.FirstOrDefault(a => a.Id == emailAccountId));

        public Task<IList<EmailAccount>> GetAllEmailAccountsAsync() => Task.FromResult<IList<EmailAccount>>(_emailAccountRepository.Table.ToList());
    }

    public class MessageTemplateService : IMessageTemplateService
    {
        private readonly IRepository<MessageTemplate> _messageTemplateRepository;

        public MessageTemplateService(IRepository<MessageTemplate> messageTemplateRepository)
        {
            _messageTemplateRepository = messageTemplateRepository;
        }

        /// <summary>
        /// The templates of that name; none is limited to stores, so every one serves every store
        /// </summary>
        public Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null) =>
            Task.FromResult<IList<MessageTemplate>>(_messageTemplateRepository.Table.Where(t => t.Name == messageTemplateName).ToList());

        public Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => _messageTemplateRepository.InsertAsync(messageTemplate);

        public Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => _messageTemplateRepository.DeleteAsync(messageTemplate);
    }

    public class MessageTokenProvider : IMessageTokenProvider
    {
        private readonly ICurrencyService _currencyService;
        private readonly ICustomerService _customerService;
        private readonly IEventPublisher _eventPublisher;

        public MessageTokenProvider(ICurrencyService currencyService, ICustomerService customerService, IEventPublisher eventPublisher)
        {
            _currencyService = currencyService;
            _customerService = customerService;
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// Adds three tokens and publishes no event; nopCommerce adds more store tokens and then
        /// publishes a tokens-added event for the store.
        /// </summary>
        public Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount)
        {
            tokens.Add(new Token("Store.Name", store.Name));
            tokens.Add(new Token("Store.URL", store.Url, true));
            tokens.Add(new Token("Store.Email", emailAccount.Email));
            return Task.CompletedTask;
        }

        public async Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0)
        {
            var total = _currencyService.ConvertCurrency(order.OrderTotal, order.CurrencyRate);
            tokens.Add(new Token("Order.OrderNumber", order.CustomOrderNumber));
            // A number with two decimals in the current culture, then the code: a total of 12.5 at
            // rate 2 in EUR gives "25.00 EUR" where the culture uses a dot; nopCommerce formats it
            // through the currency's own price format.
            tokens.Add(new Token("Order.OrderTotal", $"{total:0.00} {order.CustomerCurrencyCode}"));

            await _eventPublisher.PublishAsync(new EntityTokensAddedEvent<Order, Token>(order, tokens));
        }

        public async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
        {
            var customer = await _customerService.GetCustomerByIdAsync(customerId);
            tokens.Add(new Token("Customer.Email", customer?.Email));
            tokens.Add(new Token("Customer.FullName", $"{customer?.FirstName} {customer?.LastName}".Trim()));
        }
    }

    /// <summary>
    /// Fills the template with the tokens and queues the e-mail
    /// </summary>
    public class WorkflowMessageService : IWorkflowMessageService
    {
        private readonly ILocalizationService _localizationService;
        private readonly IRepository<QueuedEmail> _queuedEmailRepository;

        public WorkflowMessageService(ILocalizationService localizationService, IRepository<QueuedEmail> queuedEmailRepository)
        {
            _localizationService = localizationService;
            _queuedEmailRepository = queuedEmailRepository;
        }

        private static string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode)
        {
            foreach (var token in tokens)
            {
                var value = Convert.ToString(token.Value) ?? "";
                template = template.Replace($"%{token.Key}%", htmlEncode && !token.NeverHtmlEncoded ? WebUtility.HtmlEncode(value) : value,
                    StringComparison.InvariantCultureIgnoreCase);
            }

            return template;
        }

        public async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
            IList<Token> tokens, string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null)
        {
            var email = new QueuedEmail
            {
                From = emailAccount.Email,
                To = toEmailAddress,
                ToName = toName,
                Subject = Replace(await _localizationService.GetLocalizedAsync(messageTemplate, t => t.Subject, languageId), tokens, false),
                Body = Replace(await _localizationService.GetLocalizedAsync(messageTemplate, t => t.Body, languageId), tokens, true),
                AttachmentFilePath = attachmentFilePath,
                AttachmentFileName = attachmentFileName,
                EmailAccountId = emailAccount.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _queuedEmailRepository.InsertAsync(email);

            return email.Id;
        }
    }
}

namespace Nop.Services.Orders
{
    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(_orderRepository.Table.FirstOrDefault(o => o.Id == orderId));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) => Task.FromResult(_orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IPriceCalculationService _priceCalculationService;

        public OrderTotalCalculationService(IPriceCalculationService priceCalculationService)
        {
            _priceCalculationService = priceCalculationService;
        }

        /// <summary>
        /// The fee itself, or that percentage of the cart's subtotal
        /// </summary>
        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            // Takes the percentage of unit price times quantity, so a fee of 4 on items of 2 × 10
            // and 1 × 5 gives 1.00; nopCommerce takes it of the cart total without the payment
            // fee.
            if (usePercentage && fee > 0)
                fee = cart.Sum(item => item.UnitPrice * item.Quantity) * fee / 100;

            return await _priceCalculationService.RoundPriceAsync(fee);
        }
    }
}

namespace Nop.Services.Security
{
    /// <summary>
    /// The permissions granted to the store's customer
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public ISet<string> GrantedPermissions { get; } = new HashSet<string>();

        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(GrantedPermissions.Contains(permissionSystemName));
    }
}

namespace Nop.Services.Stores
{
    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(_storeRepository.Table.FirstOrDefault(s => s.Id == storeId));
    }
}

namespace Nop.Web.Framework.Themes
{
    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// The store's one theme
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}
