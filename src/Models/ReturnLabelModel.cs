/*
 * Return-label record that inherits every member from CommonLabelModel and adds none.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

public record ReturnLabelModel : CommonLabelModel
{
}
