/*
 * Registers the plugin's services in the dependency container at startup with order 10; Configure
 * adds no middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    public class NopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // SwissQRBillPayment
            services.AddScoped<ISwissQRBillService, SwissQRBillService>();
            services.AddScoped<ISwissQRBillMessageService, SwissQRBillMessageService>();
            services.AddScoped<TestDataPlugin>();
            // One logger instance with debug output turned on is shared across the application, so
            // LogMessageAsync writes to the file.
            services.AddSingleton(new ZENDATRALogger(true));
        }

        public void Configure(IApplicationBuilder application) { }

        public int Order => 10;
    }
}
