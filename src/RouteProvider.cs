/*
 * Maps two controller routes, to the Pdf and Svg actions of SwissQRBillPayment. Each pattern is
 * the base provider's language segment pattern plus a URL from SwissQRBillDefaults, and the route
 * names also come from there.
 */
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    #region Methods

    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        var locale = GetLanguageRoutePattern();
        // The slash joins the language pattern to the plugin URL, so pattern P gives
        // P/MelveVo/SwissQRBillPayment/Pdf/{orderGuid}.pdf.
        locale += "/";

        endpointRouteBuilder.MapControllerRoute(
            name: SwissQRBillDefaults.PdfRoute,
            pattern: locale + SwissQRBillDefaults.PdfUrl,
            defaults: new { controller = "SwissQRBillPayment", action = "Pdf" });

        endpointRouteBuilder.MapControllerRoute(
            name: SwissQRBillDefaults.SvgRoute,
            pattern: locale + SwissQRBillDefaults.SvgUrl,
            defaults: new { controller = "SwissQRBillPayment", action = "Svg" });
    }

    #endregion

    #region Properties

    public int Priority => -100;

    #endregion
}
