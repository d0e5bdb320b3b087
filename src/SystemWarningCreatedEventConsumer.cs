/*
 * Adds a licensing warning to the admin system warnings when TestDataPlugin returns a message, and
 * adds nothing when that message is null or empty.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Shipping.SwissPostShipping
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _vsn;

        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
        {
            _vsn = vsn;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = await _vsn.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(message)) return;

            // DontEncode is true, so the warning text, including the returned message, is shown
            // without HTML encoding.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} has a problem with licensing. {message}",
                DontEncode = true,
            });
        }
    }
}
