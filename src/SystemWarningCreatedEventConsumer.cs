/*
 * Handles system-warning-created events by asking the injected TestDataPlugin for a message and,
 * when text comes back, appending one warning built from it to the event's list.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly TestDataPlugin _testDataPlugin;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
        {
            _testDataPlugin = testDataPlugin;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle system warning created event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var messageAboutLicence = await _testDataPlugin.GetMessageAboutLicenceAsync();

            // A null or empty message returns early, so the event's list is left unchanged.
            if (string.IsNullOrEmpty(messageAboutLicence)) return;

            // The text joins the plugin's system name with the returned message, and DontEncode
            // marks it as not to be HTML-encoded when shown.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginInfo.SystemName} (по пересчету особенностей): {messageAboutLicence}",
                DontEncode = true
            });
        }

        #endregion
    }
}
