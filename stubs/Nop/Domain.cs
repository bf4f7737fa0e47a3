// Stand-in for nopCommerce's domain entities, settings and events: the members the plug-in and the start use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms
{
    /// <summary>
    /// Declares the entities, settings and events that the plug-in and the host pages use, each
    /// with only the members they read or write. Entities get their integer Id from BaseEntity, and
    /// settings classes are marked with ISettings. AdditionalTokensAddedEvent collects extra tokens
    /// through AddTokens into a list that the publisher reads once the event has been handled.
    /// </summary>
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool Published { get; set; } = true;
    }

    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }

        /// <summary>
        /// Rate against the primary store currency
        /// </summary>
        public decimal Rate { get; set; }
        public bool Published { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; } = true;
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
    }

    public class EmailAccountSettings : ISettings
    {
        public int DefaultEmailAccountId { get; set; }
    }

    public class MessageTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string BccEmailAddresses { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsActive { get; set; }
        public int EmailAccountId { get; set; }
        public bool LimitedToStores { get; set; }
    }

    public class QueuedEmail : BaseEntity
    {
        public string From { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string AttachmentFilePath { get; set; }
        public string AttachmentFileName { get; set; }
        public int EmailAccountId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>
    /// Published when the tokens of an entity have been added
    /// </summary>
    public class EntityTokensAddedEvent<T, U> where T : BaseEntity
    {
        public EntityTokensAddedEvent(T entity, IList<U> tokens)
        {
            Entity = entity;
            Tokens = tokens;
        }

        public T Entity { get; }
        public IList<U> Tokens { get; }
    }

    /// <summary>
    /// Published when all the tokens of a message have been added
    /// </summary>
    public class MessageTokensAddedEvent<U>
    {
        public MessageTokensAddedEvent(MessageTemplate message, IList<U> tokens)
        {
            Message = message;
            Tokens = tokens;
        }

        public MessageTemplate Message { get; }
        public IList<U> Tokens { get; }
    }

    /// <summary>
    /// Published when the template editor lists the allowed tokens of some token groups
    /// </summary>
    public class AdditionalTokensAddedEvent
    {
        public IEnumerable<string> TokenGroups { get; set; }

        public IList<string> AdditionalTokens { get; } = new List<string>();

        public void AddTokens(params string[] additionalTokens)
        {
            foreach (var token in additionalTokens)
                AdditionalTokens.Add(token);
        }
    }
}

namespace Nop.Core.Domain.Orders
{
    /// <summary>
    /// Only two order statuses exist in this stub. nopCommerce also has Processing and Complete.
    /// </summary>
    public enum OrderStatus
    {
        Pending = 10,
        Cancelled = 40
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int CustomerLanguageId { get; set; }
        public string CustomerCurrencyCode { get; set; }

        /// <summary>
        /// Rate of the customer currency against the primary store currency
        /// </summary>
        public decimal CurrencyRate { get; set; }

        /// <summary>
        /// Order total in the primary store currency
        /// </summary>
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Payments.PaymentStatus PaymentStatus { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        /// <summary>
        /// A cart item carries its own unit price in this stub. nopCommerce's cart item has no such
        /// field, and its prices come from the product.
        /// </summary>
        public decimal UnitPrice { get; set; }
        public int Quantity { get; set; }
    }

    public class OrderPlacedEvent
    {
        public OrderPlacedEvent(Order order)
        {
            Order = order;
        }

        public Order Order { get; }
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// Only Pending and Paid exist here. nopCommerce also has Authorized, PartiallyRefunded,
    /// Refunded and Voided.
    /// </summary>
    public enum PaymentStatus
    {
        Pending = 10,
        Paid = 30
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity
    {
    }
}
