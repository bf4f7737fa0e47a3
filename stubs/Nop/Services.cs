// Stand-in for nopCommerce's Nop.Data and Nop.Services interfaces: the members the plug-in calls.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task InsertAsync(TEntity entity);

        Task InsertAsync(IList<TEntity> entities);

        Task UpdateAsync(TEntity entity);

        Task UpdateAsync(IList<TEntity> entities);

        Task DeleteAsync(TEntity entity);
    }
}

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>
        /// Builds a select list of the enum's values, the current one selected
        /// </summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
            where TEnum : struct, Enum
        {
            // Names come straight from each value's ToString in this stub. nopCommerce's version
            // localizes them through the locale resources and can leave out values it is given.
            var values = Enum.GetValues<TEnum>()
                .Select(value => new { Id = Convert.ToInt32(value), Name = value.ToString() });
            return Task.FromResult(new SelectList(values, "Id", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null));
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static Core.Caching.CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new();

        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new();

        Task DeleteSettingAsync<T>() where T : ISettings, new();

        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);

        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public interface ICurrencyService
    {
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);

        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

        decimal ConvertCurrency(decimal amount, decimal exchangeRate);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);

        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null) where TEntity : BaseEntity;

        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TSettings : ISettings, new();

        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new();
    }

    public interface ILocalizedEntityService
    {
        Task SaveLocalizedValueAsync<T, TPropType>(T entity, Expression<Func<T, TPropType>> keySelector, TPropType localeValue,
            int languageId) where T : BaseEntity;
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null);

        Task ErrorAsync(string message, Exception exception = null);
    }
}

namespace Nop.Services.Messages
{
    public class Token
    {
        public Token(string key, object value, bool neverHtmlEncoded = false)
        {
            Key = key;
            Value = value;
            NeverHtmlEncoded = neverHtmlEncoded;
        }

        public string Key { get; }
        public object Value { get; }
        public bool NeverHtmlEncoded { get; }
    }

    public static class TokenGroupNames
    {
        public static string OrderTokens => "Order tokens";
    }

    public static class EventPublisherExtensions
    {
        public static Task MessageTokensAddedAsync<U>(this Core.Events.IEventPublisher eventPublisher, MessageTemplate message, IList<U> tokens) =>
            eventPublisher.PublishAsync(new MessageTokensAddedEvent<U>(message, tokens));
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);

        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public interface IMessageTemplateService
    {
        Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);

        Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);

        Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount);

        Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0);

        Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
    }

    public interface IWorkflowMessageService
    {
        Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
            IList<Token> tokens, string toEmailAddress, string toName, string attachmentFilePath = null,
            string attachmentFileName = null);
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);

        void WarningNotification(string message, bool encode = true);

        void ErrorNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);

        Task<Order> GetOrderByGuidAsync(Guid orderGuid);

        Task UpdateOrderAsync(Order order);

        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public const string ManageOrders = "OrderManagement.Orders";
        public const string ManagePaymentMethods = "Configuration.PaymentMethods";
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}
