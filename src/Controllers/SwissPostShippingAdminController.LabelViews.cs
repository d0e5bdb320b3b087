/*
 * Rebuilds a shipping-label or return-label form through the factory and shows it again with the
 * given errors added to the model's Errors list. When the factory returns null, each error is
 * flashed as a message instead, and both helpers redirect to the shipping label page.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingAdminController : BaseAdminController
{
    private async Task<IActionResult> ReturnLabelViewAsync(ReturnLabelModel model, IList<string> errors)
    {
        var preparedModel = await _factory.PrepareReturnLabelModelAsync(model, model.ShipmentId);
        if (preparedModel == null)
        {
            foreach (var error in errors)
            {
                ShowErrorMessage(error, true);
            }

            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        foreach (var error in errors)
        {
            preparedModel.Errors.Add(error);
        }

        return View(GetViewPath("ReturnLabel"), preparedModel);
    }

    private async Task<IActionResult> ShippingLabelViewAsync(ShippingLabelModel model, IList<string> errors)
    {
        var preparedModel = await _factory.PrepareShippingLabelModelAsync(model, model.OrderId, model.ShipmentId);
        if (preparedModel == null)
        {
            foreach (var error in errors)
            {
                ShowErrorMessage(error, true);
            }

            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        // The given errors are appended after any errors the prepared model already holds.
        foreach (var error in errors)
        {
            preparedModel.Errors.Add(error);
        }

        return View(GetViewPath("ShippingLabel"), preparedModel);
    }
}
