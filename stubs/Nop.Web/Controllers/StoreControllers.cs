// Stand-in for nopCommerce's web application: the start's own pages, each doing the host's part of a plug-in job.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Checkout;
using Nop.Web.Models.Order;

namespace Nop.Web.Controllers
{
    /// <summary>
    /// Serves the host's pages for trying out the plug-in: installing, updating and removing it,
    /// and choosing the customer's currency and language. It also lists queued e-mails and system
    /// warnings, runs a checkout that places an order paid by the plug-in, and shows admin order
    /// and message template pages. Every page resolves its services and the single plug-in from the
    /// request scope. A widget zone is rendered to an HTML string only when the plug-in is a
    /// widget, is active and serves that zone; otherwise the zone is empty.
    /// </summary>
    public abstract class StoreController : Controller
    {
        protected BasePlugin Plugin => HttpContext.RequestServices.GetRequiredService<BasePlugin>();

        protected IPaymentMethod PaymentMethodPlugin => (IPaymentMethod)Plugin;

        protected T Resolve<T>() => HttpContext.RequestServices.GetRequiredService<T>();

        /// <summary>
        /// Renders a view component to HTML with no view executing, so that its view path is resolved from the application root
        /// </summary>
        protected async Task<string> RenderComponentAsync(Type componentType, object arguments)
        {
            var helper = Resolve<IViewComponentHelper>();
            using var writer = new StringWriter();
            ((IViewContextAware)helper).Contextualize(new ViewContext(ControllerContext, new NoView(), ViewData, TempData, writer, new HtmlHelperOptions()));
            (await helper.InvokeAsync(componentType, arguments)).WriteTo(writer, HtmlEncoder.Default);
            return writer.ToString();
        }

        /// <summary>
        /// Renders the widget of the plug-in for the zone, where the widget is active and serves that zone
        /// </summary>
        protected async Task<string> RenderWidgetZoneAsync(string widgetZone, object additionalData)
        {
            if (Plugin is not IWidgetPlugin widget || !Resolve<WidgetSettings>().ActiveWidgetSystemNames.Contains(Plugin.PluginDescriptor.SystemName)
                || !(await widget.GetWidgetZonesAsync()).Contains(widgetZone))
                return "";

            return await RenderComponentAsync(widget.GetWidgetViewComponent(widgetZone), new { widgetZone, additionalData });
        }

        protected IActionResult Widgets(string title, string html)
        {
            ViewBag.Title = title;
            return View("~/Views/Shared/Widgets.cshtml", html);
        }

        private class NoView : IView
        {
            public string Path => "";

            public Task RenderAsync(ViewContext context) => Task.CompletedTask;
        }
    }

    public class HomeController : StoreController
    {
        public IActionResult Index() => View(Plugin);

        [HttpPost]
        public async Task<IActionResult> Install()
        {
            await Plugin.InstallAsync();
            return RedirectToAction("Index");
        }

        [HttpPost]
        public async Task<IActionResult> Update()
        {
            // The descriptor's version is passed as both the current and the target version in
            // this stub. nopCommerce passes the installed version and the new one when a plug-in
            // is upgraded.
            await Plugin.UpdateAsync(Plugin.PluginDescriptor.Version, Plugin.PluginDescriptor.Version);
            return RedirectToAction("Index");
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall()
        {
            await Plugin.UninstallAsync();
            return RedirectToAction("Index");
        }

        [HttpPost]
        public Task<IActionResult> SetCurrency(int currencyId, string returnUrl) => ChangeCustomerAsync(customer => customer.CurrencyId = currencyId, returnUrl);

        [HttpPost]
        public Task<IActionResult> SetLanguage(int languageId, string returnUrl) => ChangeCustomerAsync(customer => customer.LanguageId = languageId, returnUrl);

        private async Task<IActionResult> ChangeCustomerAsync(Action<Customer> change, string returnUrl)
        {
            var customer = await Resolve<IWorkContext>().GetCurrentCustomerAsync();
            change(customer);
            await Resolve<IRepository<Customer>>().UpdateAsync(customer);
            return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl);
        }

        public IActionResult QueuedEmails() => View(Resolve<IRepository<QueuedEmail>>().Table.OrderByDescending(e => e.Id).ToList());

        public async Task<IActionResult> SystemWarnings()
        {
            var warnings = new SystemWarningCreatedEvent();
            await Resolve<IEventPublisher>().PublishAsync(warnings);
            return View(warnings.SystemWarnings);
        }
    }

    public class CheckoutController : StoreController
    {
        private static IList<ShoppingCartItem> Cart(decimal subTotal) => new List<ShoppingCartItem> { new() { UnitPrice = subTotal, Quantity = 1 } };

        public async Task<IActionResult> PaymentMethod(decimal subTotal = 100)
        {
            var cart = Cart(subTotal);
            ViewBag.SubTotal = subTotal;
            ViewBag.Hidden = await PaymentMethodPlugin.HidePaymentMethodAsync(cart);
            ViewBag.Fee = await PaymentMethodPlugin.GetAdditionalHandlingFeeAsync(cart);
            ViewBag.Description = await PaymentMethodPlugin.GetPaymentMethodDescriptionAsync();
            ViewBag.SkipPaymentInfo = PaymentMethodPlugin.SkipPaymentInfo;
            return View(Plugin.PluginDescriptor);
        }

        public async Task<IActionResult> PaymentInfo() =>
            Widgets("Payment information", await RenderComponentAsync(PaymentMethodPlugin.GetPublicViewComponent(), null));

        public async Task<IActionResult> Confirm(decimal subTotal = 100)
        {
            ViewBag.Total = subTotal + await PaymentMethodPlugin.GetAdditionalHandlingFeeAsync(Cart(subTotal));
            ViewBag.Countries = new SelectList(Resolve<IRepository<Core.Domain.Directory.Country>>().Table.ToList(), "Id", "Name");
            return View(new Address());
        }

        /// <summary>
        /// Places an order of that total in the working currency, paid by the plug-in's payment method
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Confirm(decimal total, Address billingAddress)
        {
            var workContext = Resolve<IWorkContext>();
            var currency = await workContext.GetWorkingCurrencyAsync();
            var order = new Order
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = (await Resolve<IStoreContext>().GetCurrentStoreAsync()).Id,
                CustomerId = (await workContext.GetCurrentCustomerAsync()).Id,
                CustomerLanguageId = (await workContext.GetWorkingLanguageAsync()).Id,
                CustomerCurrencyCode = currency.CurrencyCode,
                CurrencyRate = currency.Rate,
                OrderTotal = total / currency.Rate,
                PaymentMethodSystemName = Plugin.PluginDescriptor.SystemName,
                OrderStatus = OrderStatus.Pending
            };

            // This stub hands the plug-in an empty request. nopCommerce fills it with the order's
            // guid, customer, store, total and payment method.
            var result = await PaymentMethodPlugin.ProcessPaymentAsync(new ProcessPaymentRequest());
            if (!result.Success)
            {
                foreach (var error in result.Errors)
                    Resolve<INotificationService>().ErrorNotification(error);
                return RedirectToAction("Confirm");
            }

            await Resolve<IRepository<Address>>().InsertAsync(billingAddress);
            order.BillingAddressId = billingAddress.Id;
            order.PaymentStatus = result.NewPaymentStatus;
            await Resolve<IRepository<Order>>().InsertAsync(order);
            order.CustomOrderNumber = order.Id.ToString();
            await Resolve<IRepository<Order>>().UpdateAsync(order);

            await Resolve<IEventPublisher>().PublishAsync(new OrderPlacedEvent(order));
            // The request stays empty here. nopCommerce gives PostProcessPaymentAsync the placed
            // order in the request's Order property.
            await PaymentMethodPlugin.PostProcessPaymentAsync(new PostProcessPaymentRequest());

            return RedirectToAction("Completed", new { id = order.Id });
        }

        public async Task<IActionResult> Completed(int id) =>
            Widgets($"Order {id} has been placed", await RenderWidgetZoneAsync(PublicWidgetZones.CheckoutCompletedBottom, new CheckoutCompletedModel { OrderId = id }));
    }

    public class OrderController : StoreController
    {
        public async Task<IActionResult> Details(int id, bool print = false) =>
            Widgets($"Order {id}", await RenderWidgetZoneAsync(PublicWidgetZones.OrderDetailsPageOverview, new OrderDetailsModel { Id = id, PrintMode = print }));
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Framework.AreaNames.ADMIN)]
    public class OrderController : Web.Controllers.StoreController
    {
        public IActionResult List() => View("~/Views/Admin/OrderList.cshtml", Resolve<IRepository<Order>>().Table.OrderByDescending(o => o.Id).ToList());

        public async Task<IActionResult> Edit(int id)
        {
            var model = new OrderModel { Id = id };
            ViewBag.Order = Resolve<IRepository<Order>>().Table.FirstOrDefault(o => o.Id == id);
            ViewBag.Notes = Resolve<IRepository<OrderNote>>().Table.Where(n => n.OrderId == id).ToList();
            ViewBag.Buttons = await RenderWidgetZoneAsync(AdminWidgetZones.OrderDetailsButtons, model);
            ViewBag.Block = await RenderWidgetZoneAsync(AdminWidgetZones.OrderDetailsBlock, model);
            return View("~/Views/Admin/OrderEdit.cshtml", model);
        }
    }

    [Area(Framework.AreaNames.ADMIN)]
    public class MessageTemplateController : Web.Controllers.StoreController
    {
        /// <summary>
        /// The start's own order message tokens, as its message token provider adds them
        /// </summary>
        private static readonly string[] OrderTokens =
            { "%Store.Name%", "%Store.URL%", "%Store.Email%", "%Order.OrderNumber%", "%Order.OrderTotal%", "%Customer.Email%", "%Customer.FullName%" };

        /// <summary>
        /// The message templates with their localized subjects and bodies, and the tokens the template editor allows in order messages
        /// </summary>
        public async Task<IActionResult> List()
        {
            var tokensAdded = new AdditionalTokensAddedEvent { TokenGroups = new[] { TokenGroupNames.OrderTokens } };
            await Resolve<IEventPublisher>().PublishAsync(tokensAdded);
            ViewBag.Tokens = OrderTokens.Concat(tokensAdded.AdditionalTokens).ToList();
            ViewBag.Languages = Resolve<IRepository<Language>>().Table.ToDictionary(l => l.Id, l => l.LanguageCulture);
            ViewBag.Locales = Resolve<IRepository<LocalizedProperty>>().Table.Where(lp => lp.LocaleKeyGroup == nameof(MessageTemplate)).ToList();
            return View("~/Views/Admin/MessageTemplateList.cshtml", Resolve<IRepository<MessageTemplate>>().Table.ToList());
        }
    }
}
