/*
 * Contract for maintaining the QR-bill email template, building its tokens from order bill data,
 * and sending the bill email.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Messages;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Services
{
    public interface ISwissQRBillMessageService
    {
        Task EnsureMessageTemplateAsync();

        Task DeleteMessageTemplateAsync();

        Task<IList<Token>> GetPluginTokensAsync(Order order, SwissQRBillData data);

        /// <summary>
        /// Returns a list of ints; resend defaults to false.
        /// </summary>
        Task<IList<int>> SendQrBillEmailAsync(Order order, bool resend = false);
    }
}
