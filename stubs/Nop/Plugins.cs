// Stand-in for nopCommerce's plug-in, payment and widget contracts: the members the plug-in implements and the start calls.
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Plugins
{
    /// <summary>
    /// The plug-in's description, read from its plugin.json
    /// </summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }

        [JsonPropertyName("FileName")]
        public string AssemblyFileName { get; set; }
    }

    public abstract class BasePlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();

        Type GetWidgetViewComponent(string widgetZone);

        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// Only NotSupported is defined in this stub. nopCommerce's enum also has the Manual and
    /// Automatic recurring types.
    /// </summary>
    public enum RecurringPaymentType
    {
        NotSupported = 0
    }

    /// <summary>
    /// Only Standard is defined in this stub. nopCommerce's enum also has Unknown, Redirection and
    /// Button.
    /// </summary>
    public enum PaymentMethodType
    {
        Standard = 10
    }

    /// <summary>
    /// This request class and the four that follow have empty bodies in this stub. In nopCommerce
    /// they carry the order data a payment method reads: the store, customer, order GUID and total
    /// when processing, and the order itself for post-processing, capture, refund and void.
    /// </summary>
    public class ProcessPaymentRequest
    {
    }

    public class PostProcessPaymentRequest
    {
    }

    public class CapturePaymentRequest
    {
    }

    public class RefundPaymentRequest
    {
    }

    public class VoidPaymentRequest
    {
    }

    public class CancelRecurringPaymentRequest
    {
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; } = new List<string>();

        public bool Success => !Errors.Any();
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CapturePaymentResult : PaymentResult
    {
    }

    public class RefundPaymentResult : PaymentResult
    {
    }

    public class VoidPaymentResult : PaymentResult
    {
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);

        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);

        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        Task<bool> CanRePostProcessPaymentAsync(Order order);

        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);

        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);

        Type GetPublicViewComponent();

        Task<string> GetPaymentMethodDescriptionAsync();

        bool SupportCapture { get; }

        bool SupportPartiallyRefund { get; }

        bool SupportRefund { get; }

        bool SupportVoid { get; }

        RecurringPaymentType RecurringPaymentType { get; }

        PaymentMethodType PaymentMethodType { get; }

        bool SkipPaymentInfo { get; }
    }
}
