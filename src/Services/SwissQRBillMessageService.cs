using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;

using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Services
{
    /// <summary>
    /// Implements SwissQRBillMessageService class.
    /// </summary>
    public class SwissQRBillMessageService : ISwissQRBillMessageService
    {
        #region Fields

        private readonly IActionContextAccessor actionContextAccessor;
        private readonly IAddressService addressService;
        private readonly IEmailAccountService emailAccountService;
        private readonly IEventPublisher eventPublisher;
        private readonly ILanguageService languageService;
        private readonly ILocalizationService localizationService;
        private readonly ILocalizedEntityService localizedEntityService;
        private readonly ILogger logger;
        private readonly IMessageTemplateService messageTemplateService;
        private readonly IMessageTokenProvider messageTokenProvider;
        private readonly INopFileProvider fileProvider;
        private readonly IOrderService orderService;
        private readonly IStoreContext storeContext;
        private readonly IStoreService storeService;
        private readonly ISwissQRBillService swissQRBillService;
        private readonly IUrlHelperFactory urlHelperFactory;
        private readonly IWorkflowMessageService workflowMessageService;
        private readonly EmailAccountSettings emailAccountSettings;
        private readonly ZENDATRALogger zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="actionContextAccessor">Action context accessor</param>
        /// <param name="addressService">Address service instance</param>
        /// <param name="emailAccountService">Email account service instance</param>
        /// <param name="eventPublisher">Event publisher instance</param>
        /// <param name="languageService">Language service instance</param>
        /// <param name="localizationService">Localization service instance</param>
        /// <param name="localizedEntityService">Localized entity service instance</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="messageTemplateService">Message template service instance</param>
        /// <param name="messageTokenProvider">Message token provider instance</param>
        /// <param name="fileProvider">File provider instance</param>
        /// <param name="orderService">Order service instance</param>
        /// <param name="storeContext">Store context instance</param>
        /// <param name="storeService">Store service instance</param>
        /// <param name="swissQRBillService">Swiss QR-Bill service instance</param>
        /// <param name="urlHelperFactory">Url helper factory instance</param>
        /// <param name="workflowMessageService">Workflow message service instance</param>
        /// <param name="emailAccountSettings">Email account settings instance</param>
        /// <param name="zendatraLogger">MelveVo logger instance</param>
        public SwissQRBillMessageService(IActionContextAccessor actionContextAccessor,
            IAddressService addressService,
            IEmailAccountService emailAccountService,
            IEventPublisher eventPublisher,
            ILanguageService languageService,
            ILocalizationService localizationService,
            ILocalizedEntityService localizedEntityService,
            ILogger logger,
            IMessageTemplateService messageTemplateService,
            IMessageTokenProvider messageTokenProvider,
            INopFileProvider fileProvider,
            IOrderService orderService,
            IStoreContext storeContext,
            IStoreService storeService,
            ISwissQRBillService swissQRBillService,
            IUrlHelperFactory urlHelperFactory,
            IWorkflowMessageService workflowMessageService,
            EmailAccountSettings emailAccountSettings,
            ZENDATRALogger zendatraLogger)
        {
            this.actionContextAccessor = actionContextAccessor;
            this.addressService = addressService;
            this.emailAccountService = emailAccountService;
            this.eventPublisher = eventPublisher;
            this.languageService = languageService;
            this.localizationService = localizationService;
            this.localizedEntityService = localizedEntityService;
            this.logger = logger;
            this.messageTemplateService = messageTemplateService;
            this.messageTokenProvider = messageTokenProvider;
            this.fileProvider = fileProvider;
            this.orderService = orderService;
            this.storeContext = storeContext;
            this.storeService = storeService;
            this.swissQRBillService = swissQRBillService;
            this.urlHelperFactory = urlHelperFactory;
            this.workflowMessageService = workflowMessageService;
            this.emailAccountSettings = emailAccountSettings;
            this.zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the Swiss QR-Bill message template, including its localized subjects and bodies, if it does not exist yet.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task EnsureMessageTemplateAsync()
        {
            IList<MessageTemplate> existingTemplates = await this.messageTemplateService.GetMessageTemplatesByNameAsync(SwissQRBillDefaults.MessageTemplateName);
            if (existingTemplates.Any())
            {
                /* Template already exists; nothing to do for this installation */
                return;
            }

            int defaultEmailAccountId = this.emailAccountSettings.DefaultEmailAccountId;
            if ((await this.emailAccountService.GetEmailAccountByIdAsync(defaultEmailAccountId)) == null)
            {
                /* Fall back to any email account present so the template stays usable */
                IList<EmailAccount> emailAccounts = await this.emailAccountService.GetAllEmailAccountsAsync();
                defaultEmailAccountId = emailAccounts.FirstOrDefault()?.Id ?? 0;
            }

            MessageTemplate messageTemplate = new()
            {
                Name = SwissQRBillDefaults.MessageTemplateName,
                Subject = SwissQRBillDefaults.MessageTemplateSubject,
                Body = SwissQRBillDefaults.MessageTemplateBody,
                IsActive = true,
                EmailAccountId = defaultEmailAccountId,
                LimitedToStores = false
            };
            await this.messageTemplateService.InsertMessageTemplateAsync(messageTemplate);

            /* Localize the subject and body for the languages shipped with the plugin */
            IList<Language> languages = await this.languageService.GetAllLanguagesAsync(true);
            foreach (Language language in languages)
            {
                string cultureCode = (language.LanguageCulture ?? "").Trim().ToLowerInvariant();
                if (!cultureCode.StartsWith("de") && !cultureCode.StartsWith("en") && !cultureCode.StartsWith("fr"))
                {
                    continue;
                }

                string localizedSubject = this.ReadResourceString(SwissQRBillDefaults.PublicResourcePrefix + ".MessageTemplateSubject.xml", cultureCode);
                string localizedBody = this.ReadResourceString(SwissQRBillDefaults.PublicResourcePrefix + ".MessageTemplateBody.xml", cultureCode);

                if (!string.IsNullOrWhiteSpace(localizedSubject))
                {
                    await this.localizedEntityService.SaveLocalizedValueAsync(messageTemplate,
                        entity => entity.Subject, localizedSubject, language.Id);
                }

                if (!string.IsNullOrWhiteSpace(localizedBody))
                {
                    await this.localizedEntityService.SaveLocalizedValueAsync(messageTemplate,
                        entity => entity.Body, localizedBody, language.Id);
                }
            }
        }

        /// <summary>
        /// Deletes the Swiss QR-Bill message templates together with their localized values.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task DeleteMessageTemplateAsync()
        {
            IList<MessageTemplate> messageTemplates = await this.messageTemplateService.GetMessageTemplatesByNameAsync(SwissQRBillDefaults.MessageTemplateName);
            if (messageTemplates.Any())
            {
                IList<Language> languages = await this.languageService.GetAllLanguagesAsync(true);
                foreach (MessageTemplate messageTemplate in messageTemplates.ToList())
                {
                    foreach (Language language in languages)
                    {
                        await this.localizedEntityService.SaveLocalizedValueAsync(messageTemplate,
                            entity => entity.Subject, "", language.Id);
                        await this.localizedEntityService.SaveLocalizedValueAsync(messageTemplate,
                            entity => entity.Body, "", language.Id);
                        await this.localizedEntityService.SaveLocalizedValueAsync(messageTemplate,
                            entity => entity.BccEmailAddresses, "", language.Id);
                    }

                    await this.messageTemplateService.DeleteMessageTemplateAsync(messageTemplate);
                }
            }
        }

        /// <summary>
        /// Gets the plugin tokens out of the Swiss QR-Bill that has been generated for an order.
        /// </summary>
        /// <param name="order">The placed order where the Swiss QR-Bill belongs to</param>
        /// <param name="data">The generated Swiss QR-Bill</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<IList<Token>> GetPluginTokensAsync(Order order, SwissQRBillData data)
        {
            bool hasBill = order != null && data != null && !data.HasError;

            List<Token> tokens = new()
            {
                new Token(SwissQRBillDefaults.TokenIban, hasBill ? this.swissQRBillService.FormatIban(data.Iban) : ""),
                new Token(SwissQRBillDefaults.TokenReference, hasBill ? this.swissQRBillService.FormatReference(data.Reference, data.ReferenceTypeCode) : ""),
                new Token(SwissQRBillDefaults.TokenReferenceType, hasBill ? data.ReferenceTypeCode : ""),
                new Token(SwissQRBillDefaults.TokenAmount, hasBill ? this.swissQRBillService.FormatAmount(data.Amount) : ""),
                new Token(SwissQRBillDefaults.TokenCurrency, hasBill ? data.Currency : ""),
                new Token(SwissQRBillDefaults.TokenCreditor, hasBill ? string.Join("<br />", data.CreditorLines.Select(System.Net.WebUtility.HtmlEncode)) : "", true),
                new Token(SwissQRBillDefaults.TokenMessage, hasBill ? data.Message : ""),
                new Token(SwissQRBillDefaults.TokenPdfUrl, hasBill ? await this.GetPdfUrlAsync(order) : "", true)
            };

            return tokens;
        }

        /// <summary>
        /// Sends the Swiss QR-Bill that has been calculated for a placed order as an email (PDF attachment) to the customer.
        /// </summary>
        /// <param name="order">The placed order the Swiss QR-Bill will be sent for</param>
        /// <param name="resend">true to resend the Swiss QR-Bill; otherwise false</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<IList<int>> SendQrBillEmailAsync(Order order, bool resend = false)
        {
            List<int> queuedEmailIds = new();

            if (order == null || !string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName,
                StringComparison.InvariantCultureIgnoreCase))
            {
                return queuedEmailIds;
            }

            SwissQRBillPaymentSettings settings = null;

            try
            {
                settings = await this.swissQRBillService.LoadSettingsAsync(order.StoreId);
                if (!resend && !settings.SendQrBillEmail)
                {
                    return queuedEmailIds;
                }

                SwissQRBillData data = await this.swissQRBillService.BuildBillAsync(order, settings);
                if (data.HasError)
                {
                    await this.LogAsync(settings, $"{PluginInfo.SystemName} ===> Order {order.Id}: Swiss QR-Bill could not be calculated: {data.Error}");
                    return queuedEmailIds;
                }

                Store store = await this.storeService.GetStoreByIdAsync(order.StoreId) ?? await this.storeContext.GetCurrentStoreAsync();

                IList<MessageTemplate> allMessageTemplates = await this.messageTemplateService.GetMessageTemplatesByNameAsync(SwissQRBillDefaults.MessageTemplateName, store.Id);
                List<MessageTemplate> messageTemplates = allMessageTemplates.Where(messageTemplate => messageTemplate.IsActive).ToList();

                if (!messageTemplates.Any())
                {
                    await this.LogAsync(settings, $"{PluginInfo.SystemName} ===> Order {order.Id}: No active message template '{SwissQRBillDefaults.MessageTemplateName}' found for store {store.Id}.");
                    return queuedEmailIds;
                }

                Address billingAddress = await this.addressService.GetAddressByIdAsync(order.BillingAddressId);
                string toEmail = billingAddress?.Email;
                if (string.IsNullOrWhiteSpace(toEmail))
                {
                    await this.LogAsync(settings, $"{PluginInfo.SystemName} ===> Order {order.Id}: No email address found for the billing address. The Swiss QR-Bill has not been sent.");
                    return queuedEmailIds;
                }

                string toName = $"{billingAddress.FirstName} {billingAddress.LastName}".Trim();

                int languageId = await this.GetLanguageIdAsync(order.CustomerLanguageId, store.Id);

                string attachmentFilePath = null;
                string attachmentFileName = null;
                try
                {
                    attachmentFilePath = await this.swissQRBillService.SavePdfToDiskAsync(order, data);
                    attachmentFileName = this.swissQRBillService.GetPdfFileName(order);
                }
                catch (Exception exc)
                {
                    attachmentFilePath = null;
                    attachmentFileName = null;
                    await this.logger.ErrorAsync($"{PluginInfo.SystemName} ===> Order {order.Id}: The Swiss QR-Bill PDF could not be attached to the email. {exc.Message}", exc);
                }

                IList<Token> pluginTokens = await this.GetPluginTokensAsync(order, data);

                foreach (MessageTemplate messageTemplate in messageTemplates)
                {
                    EmailAccount emailAccount = await this.GetEmailAccountAsync(messageTemplate, languageId);
                    if (emailAccount == null)
                    {
                        continue;
                    }

                    List<Token> tokens = new(pluginTokens);
                    await this.messageTokenProvider.AddOrderTokensAsync(tokens, order, languageId, 0);
                    await this.messageTokenProvider.AddCustomerTokensAsync(tokens, order.CustomerId);
                    await this.messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount);

                    await this.eventPublisher.MessageTokensAddedAsync(messageTemplate, tokens);

                    int queuedEmailId = await this.workflowMessageService.SendNotificationAsync(messageTemplate, emailAccount,
                        languageId, tokens, toEmail, toName,
                        attachmentFilePath: attachmentFilePath, attachmentFileName: attachmentFileName);

                    if (queuedEmailId > 0)
                    {
                        queuedEmailIds.Add(queuedEmailId);
                    }
                }

                if (queuedEmailIds.Any())
                {
                    await this.AddOrderNoteAsync(order,
                        $"{PluginInfo.SystemName} ===> The Swiss QR-Bill has been sent " +
                        (attachmentFilePath != null ? "with the PDF attached " : "") +
                        $"to {toEmail} (queued email ID(s): {string.Join(", ", queuedEmailIds)}).");
                }

                await this.LogAsync(settings, $"{PluginInfo.SystemName} ===> Order {order.Id}: SendQrBillEmailAsync(resend: {resend}) => to: {toEmail}; languageId: {languageId}; attachment: {attachmentFilePath}; queuedEmailIds: {string.Join(", ", queuedEmailIds)}");
            }
            catch (Exception exc)
            {
                await this.logger.ErrorAsync($"{PluginInfo.SystemName} ===> Order {order.Id}: An exception occurred while sending the Swiss QR-Bill email. {exc.Message}", exc);
                await this.LogAsync(settings, $"{PluginInfo.SystemName} ===> Order {order.Id}: SendQrBillEmailAsync() => Exception: {exc}");
            }

            return queuedEmailIds;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Logs a message to the plugin logger, but only if the debug information is enabled.
        /// </summary>
        /// <param name="settings">The Swiss QR-Bill payment settings.</param>
        /// <param name="message">The message to log.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task LogAsync(SwissQRBillPaymentSettings settings, string message)
        {
            if (settings != null && settings.showDebugInfo && this.zendatraLogger != null)
            {
                await this.zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Adds an order note.
        /// </summary>
        /// <param name="order">The order to append a note.</param>
        /// <param name="note">The note to append.</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        private async Task AddOrderNoteAsync(Order order, string note)
        {
            await this.orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Gets the URL rendering the Swiss QR-Bill of an order as a PDF file.
        /// </summary>
        /// <param name="order">The placed order</param>
        /// <returns>A task that represents the asynchronous operation with the result containing the PDF URL</returns>
        private async Task<string> GetPdfUrlAsync(Order order)
        {
            Store store = await this.storeService.GetStoreByIdAsync(order.StoreId) ?? await this.storeContext.GetCurrentStoreAsync();
            string storeUrl = (store?.Url ?? "").Trim();
            if (string.IsNullOrEmpty(storeUrl))
            {
                return "";
            }

            try
            {
                ActionContext actionContext = this.actionContextAccessor.ActionContext;
                if (actionContext != null)
                {
                    string path = this.urlHelperFactory.GetUrlHelper(actionContext).RouteUrl(SwissQRBillDefaults.PdfRoute, new { orderGuid = order.OrderGuid });
                    if (!string.IsNullOrEmpty(path))
                    {
                        return new Uri(new Uri(storeUrl), path).AbsoluteUri;
                    }
                }
            }
            catch
            {
            }

            return storeUrl.TrimEnd('/') + "/" + SwissQRBillDefaults.PdfPath + "/" + order.OrderGuid + ".pdf";
        }

        /// <summary>
        /// Gets the ID of a store language based on the language used by the customer.
        /// </summary>
        /// <param name="languageId">The store language ID used by the customer</param>
        /// <param name="storeId">The store ID</param>
        /// <returns>A task that represents the asynchronous operation with the result containing the store language ID to use</returns>
        private async Task<int> GetLanguageIdAsync(int languageId, int storeId)
        {
            Language language = await this.languageService.GetLanguageByIdAsync(languageId);
            if (language == null || !language.Published)
            {
                language = (await this.languageService.GetAllLanguagesAsync(false, storeId)).FirstOrDefault();
            }

            if (language == null || !language.Published)
            {
                language = (await this.languageService.GetAllLanguagesAsync()).FirstOrDefault();
            }

            if (language == null)
            {
                throw new SwissQRBillException("No store language found to send the Swiss QR-Bill email.");
            }

            return language.Id;
        }

        /// <summary>
        /// Returns the email account used to send the message template: if the template's email account does not exist,
        /// fall back to the store's default email account and, eventually, to any email account present.
        /// </summary>
        /// <param name="messageTemplate">The message template</param>
        /// <param name="languageId">The store language ID used by the customer</param>
        /// <returns>A task that represents the asynchronous operation with the result containing the email account</returns>
        private async Task<EmailAccount> GetEmailAccountAsync(MessageTemplate messageTemplate, int languageId)
        {
            int emailAccountId = await this.localizationService.GetLocalizedAsync(messageTemplate, entity => entity.EmailAccountId, languageId);
            if (emailAccountId == 0)
            {
                emailAccountId = messageTemplate.EmailAccountId;
            }

            /* Returns the provided email account if it exists, else falls back to the store's default email account */
            EmailAccount emailAccount = await this.emailAccountService.GetEmailAccountByIdAsync(emailAccountId);
            if (emailAccount == null)
            {
                emailAccount = await this.emailAccountService.GetEmailAccountByIdAsync(this.emailAccountSettings.DefaultEmailAccountId);
            }

            /* If the store has no default email account either, fall back to the first one present */
            if (emailAccount == null)
            {
                IList<EmailAccount> emailAccounts = await this.emailAccountService.GetAllEmailAccountsAsync();
                emailAccount = emailAccounts.FirstOrDefault();
            }

            return emailAccount;
        }

        /// <summary>
        /// Reads a localized string from an XML resource file of the plugin.
        /// </summary>
        /// <param name="resourceName">The name of the resource item</param>
        /// <param name="cultureCode">The language culture code</param>
        /// <returns>The value of the given language; null if not found</returns>
        private string ReadResourceString(string resourceName, string cultureCode)
        {
            try
            {
                string culture = (cultureCode ?? "").Trim().ToLowerInvariant();
                if (culture.Length < 2)
                {
                    return null;
                }

                string resourceFolderPath = this.fileProvider.MapPath(PluginInfo.Folder + "");
                if (!this.fileProvider.DirectoryExists(resourceFolderPath))
                {
                    return null;
                }

                List<string> filePaths = this.fileProvider.GetFiles(resourceFolderPath, "Name", true).ToList();
                string filePath = filePaths.FirstOrDefault(f => Path.GetFileName(f).Equals("" + culture + ".xml", StringComparison.OrdinalIgnoreCase))
                    ?? filePaths.FirstOrDefault(f => Path.GetFileName(f).StartsWith("" + culture.Substring(0, 2), StringComparison.OrdinalIgnoreCase));
                if (filePath == null)
                {
                    return null;
                }

                System.Xml.XmlDocument document = new();
                document.Load(filePath);
                foreach (System.Xml.XmlNode localeNode in document.SelectNodes("//items/item"))
                {
                    string itemName = localeNode.Attributes?["Name"]?.Value?.Trim();
                    if (string.Equals(itemName, resourceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return localeNode.SelectSingleNode("txt")?.InnerText?.Trim();
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        #endregion
    }
}
