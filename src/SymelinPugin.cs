/*
 * Connects the front terminal to an external tare service reached through EcoApi, tracking
 * reusable containers issued with orders. The constructor starts a WPF dispatcher if none is
 * running, then registers an order-screen button, a card-swipe handler, a cheque-printing handler
 * and a tare settings menu button, and finally checks that tare types are mapped to products.
 * Button presses and recognized card swipes both end in Handle. Handle loads the order's tare
 * data, stored as JSON under the order key "Symelin:data", lets the cashier issue tare, take it
 * back or apply a coupon, and writes the data back to the order. Coupons become a discount of the
 * configured type through SetDiscount and ClearDiscount. When the cheque prints, every recorded
 * tare item is reported to the service as sold, either by coupon or for money.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.License;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

[assembly: AssemblyVersion("1.0.0.0")] 

namespace iikoConnectorForSymelin
{
    /// <summary>
    /// The license module id is declared on the class as an attribute; the number is used as it
    /// stands.
    /// </summary>
    [PluginLicenseModuleId(82075218)]
    public class SymelinPugin : IFrontPlugin
    {
        /// <summary>
        /// Holds every registration made in the constructor, so that Dispose can release them.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        public void Dispose()
        {
            // Subscriptions are disposed in reverse order of registration, and then the UI thread
            // is shut down if the plugin started it.
            while (subscriptions.Count > 0)
            {
                // Popping a stack returns the newest registration first, which gives the reverse
                // order.
                subscriptions.Pop().Dispose();
            }
            // This runs after all handlers are released, so no handler can queue work on the WPF
            // dispatcher once it begins shutting down.
            ShutdownUiDispatcher();
        }

        /// <summary>
        /// Maps each tare type to the menu product sold for it and persists the map in "tare.json".
        /// Callers edit the list returned by GetData in place and then call Save with no argument,
        /// so that list is what gets stored.
        /// </summary>
        public static Storage<List<TareSetting>> TareSettings = new Storage<List<TareSetting>>("tare.json");

        /// <summary>
        /// Used as the title of the order-screen button, as the prefix of the menu button, and as
        /// the source shown on warning messages.
        /// </summary>
        internal static readonly string PluginName = "Symelin";

        /// <summary>
        /// The lookup runs again on every access, matching discount types by the name in the
        /// discount_type setting. It yields null when no type has that name or when the list is
        /// null.
        /// </summary>
        public static IDiscountType Discount
        {
            get 
            {
                // The list of discount types is fetched fresh each time, so a discount type added
                // while the plugin is running is still found.
                var discountList = PluginContext.Operations.GetDiscountTypes();
                return discountList?.FirstOrDefault(a => a.Name == Properties.Settings.Default.discount_type);
            }
        }

        /// <summary>
        /// Registration order matters here. The dispatcher must exist before the settings menu can
        /// open its WPF form, and InitTares runs last, after all handlers are in place.
        /// </summary>
        public SymelinPugin()
        {
            // This must come first, because later steps reach the form through
            // Application.Current.Dispatcher.
            InitializeUiDispatcher();
            subscriptions = new Stack<IDisposable>();
            subscriptions.Push(
                PluginContext.Operations.AddButtonToOrderEditScreen(
                    PluginName, ButtonClick));
            subscriptions.Push(
                PluginContext.Notifications.OrderEditCardSlided.Subscribe(
                    OrderEditCardSlided));
            subscriptions.Push(
                PluginContext.Notifications.CashChequePrinting.Subscribe(
                    CashChequePrinting));
            subscriptions.Push(
                PluginContext.Operations.AddButtonToPluginsMenu(
                    PluginName + ": Настройка тары",
                    ctx =>
                    {
                        // An empty error text means the call succeeded. On failure the menu button
                        // does nothing and shows no message.
                        var data = EcoApi.GetTareType(out var text);
                        if (string.IsNullOrEmpty(text))
                        {
                            var tareSettings = TareSettings.GetData();

                            // Merges tare types reported by the service into the stored list. A
                            // type that is new, matched by code, gets Guid.Empty, meaning no
                            // product is linked yet. Existing entries keep their products.
                            foreach (var tare in data.tare_types)
                            {
                                if (!tareSettings.Any(x => x.type.code == tare.code))
                                {
                                    tareSettings.Add(new TareSetting { product_id = Guid.Empty, type = tare });
                                }
                            }

                            // A user counts as an admin when at least one of their role names also
                            // appears in the roles setting. For example, the user roles
                            // {"Cashier","Manager"} and the setting {"Manager"} make an admin.
                            var roles = PluginContext.Operations.GetCurrentUser().GetUserRoles().Select(a => a.Name);
                            var myRoles = Properties.Settings.Default.roles.OfType<string>();

                            var isAdmin = myRoles.Intersect(roles).Count() > 0;
                            if (!isAdmin)
                            {
                                // Users who are not admins only see a notice. The merged list is
                                // not saved in that case.
                                ctx.Item1.ShowOkPopup("iikoConnector for symelin", $"Внимание! Настройка тары не завершена. Обратитесь к менеджеру для завершения настройки перед использованием плагина.", "Закрыть");
                                return;
                            }

                            // Invoke runs the dialog synchronously on the WPF thread, so the menu
                            // action waits until the form is closed.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                var form = new TareSettingsForm(tareSettings, ctx.Item1);
                                form.ShowDialog();

                                if (form.Success)
                                {
                                    // Products are copied back by index, which relies on the form
                                    // keeping the same order and count as tareSettings.
                                    for (int i = 0; i < form.TareSettings.Count; i++)
                                    {
                                        tareSettings[i].product_id = form.TareSettings[i].product_id;
                                    }
                                }
                                // Save runs even when the form was cancelled. That still stores
                                // any tare types the merge above added.
                                TareSettings.Save();
                            });
                        }
                    }));
            InitTares();
        }

        /// <summary>
        /// Handles a card swipe on the order edit screen. It returns true once the swipe matches a
        /// tare code prefix and has been handled or deliberately ignored. It returns false when the
        /// code does not match, when the service lookup fails, or when an exception occurs.
        /// </summary>
        private bool OrderEditCardSlided((CardInputDialogResult card, IOrder order, IOperationService os, IViewManager vm) ctx)
        {
            try
            {
                PluginContext.Log.Info("OrderEditCardSlided START");

                // The swipe is treated as a tare code when its Track2 starts with any pattern in
                // qr_pattern, ignoring case. For example, the pattern "eco" matches the track
                // "ECO12345".
                var isMyCode = Properties.Settings.Default.qr_pattern.Cast<string>().Any(x => ctx.card.Track2.ToLower().StartsWith(x.ToLower()));
                var qr = ctx.card.Track2;

                PluginContext.Log.Info("Checking" + ctx.card.Track2);
                if (isMyCode)
                {
                    // The swipe is looked up before Handle is called, so that the tare's state
                    // decides which action to run.
                    var result = EcoApi.GetTare(qr, out var err);
                    if (!string.IsNullOrEmpty(err))
                    {
                        PluginContext.Operations.AddWarningMessage(err, PluginName);
                        return false;
                    }

                    // The values line up with Handle's choice indexes: 1 takes tare back and 2
                    // issues tare.
                    var action = 0;
                    switch (result.status)
                    {
                        case "tare_ready_for_sale":
                        case "tare_on_hand_with_user":
                            action = 2;
                            break;
                        case "tare_on_hand":
                            // Tare that is already in circulation could go either way, so the
                            // cashier picks. Index 0 ("return") becomes action 1 and index 1
                            // ("issue") becomes action 2. A cancelled popup (-1) consumes the
                            // swipe without doing anything.
                            var res = ctx.vm.ShowChooserPopup("Тара " + result.tare.shipment.public_name + " уже находится в обращении. Что требуется сделать?", new List<string>() { "Вернуть тару", "Выдать тару" });
                            if (res == -1)
                                return true;

                            action = res == 0 ? 1 : 2;
                            break;
                        default:
                            // Any other status is consumed without action and without a message.
                            return true;
                    }
                    // Passing the card makes Handle's loop use the swiped code as its first input
                    // instead of asking for one. A non-null action also makes the issue path
                    // return after a single item.
                    Handle((ctx.order, ctx.os, ctx.vm), action, ctx.card);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return false;
            }
            finally
            {
                PluginContext.Log.Info("OrderEditCardSlided FINISH");
            }
        }

        /// <summary>
        /// Runs when a cash cheque prints. It reports each tare item recorded on the order to the
        /// service and always returns null. Errors are logged and do not stop printing.
        /// </summary>
        private CashCheque CashChequePrinting(Guid orderId)
        {
            try
            {
                // Orders without stored tare data are skipped, because
                // TryGetOrderExternalDataByKey then yields null.
                var order = PluginContext.Operations.GetOrderById(orderId);
                var strdata = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "Symelin:data");
                if (strdata != null)
                {
                    PluginContext.Log.Info(strdata);
                    var result = JsonConvert.DeserializeObject<SymelinData>(strdata);
                    foreach (var item in result.items)
                    {
                        // The price is cleared on the item before it is sent to the service in
                        // either call.
                        item.price = null;
                        string error;
                        if (item.coupon_code != null)
                        {
                            // Сообщить об использовании купона
                            EcoApi.SellForCoupon(item, out error);
                        }
                        else
                        {
                            // Items without a coupon are reported as paid sales.
                            EcoApi.SellForMoney(item, out error);
                        }
                        // A sale the service did not record is shown to the cashier; printing
                        // still goes on.
                        if (!string.IsNullOrEmpty(error))
                            PluginContext.Operations.AddWarningMessage($"Symelin: тара {item.tare_code} не учтена: {error}", PluginName);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// The order-screen button passes no action and no card, so Handle asks the cashier what to
        /// do and prompts for each code.
        /// </summary>
        private void ButtonClick((IOrder order, IOperationService os, IViewManager vm) ctx)
        {
            Handle(ctx);
        }

        /// <summary>
        /// Runs one tare action on an order. The action is 0 to apply a coupon, 1 to take tare
        /// back, or 2 to issue tare, and it is asked for when not given. The order's tare data is
        /// loaded first and saved back in the finally block. If the chooser is cancelled, the
        /// method returns before the try block, so nothing is written.
        /// </summary>
        private void Handle((IOrder order, IOperationService os, IViewManager vm) ctx, int? action = null, CardInputDialogResult card = null)
        {
            var choices = new List<string>() { "Применить купон", "Принять тару", "Выдать тару" };
            // A given action skips the chooser. For example, a swipe with action 2 goes straight
            // to issuing tare.
            var result = action ?? ctx.vm.ShowChooserPopup("Что требуется сделать?", choices);
            if (result == -1)
                return;

            // The stored tare-to-product map is read once here and used when issuing tare.
            var curdata = TareSettings.GetData();

            var strdata = PluginContext.Operations.TryGetOrderExternalDataByKey(ctx.order, "Symelin:data");
            PluginContext.Log.Info(strdata ?? "-");
            // An order without stored data starts with an empty item list and a discount of zero.
            var data = strdata != null ? JsonConvert.DeserializeObject<SymelinData>(strdata) : new SymelinData()
            {
                items = new List<TareData>(),
                discount = 0
            };


            try
            {
                if (data.items == null)
                    data.items = new List<TareData>();

                // An item's productId holds the Id of the order line it created. Entries whose
                // line has been deleted from the order, or that never had a line, are dropped
                // before any check for duplicate codes or coupons.
                data.items.RemoveAll(a => a.productId == Guid.Empty || !ctx.order.Items.Any(x => x.Id == a.productId));

                switch (result)
                {
                    case 0:
                    {
                        // Применить купон
                        PluginContext.Log.Info("Применить купон");
                        // The coupon goes to the first issued tare item that has no coupon yet.
                        var tare = data.items.FirstOrDefault(a => a.coupon_code == null);
                        if (tare == null)
                        {
                            ctx.vm.ShowErrorPopup("Не найдена тара в заказе");
                            break;
                        }

                        // The result is null when the dialog is cancelled or returns a result that
                        // is not text. In that case nothing changes.
                        var coupon_code = (ctx.vm.ShowExtendedInputDialog("Введите купон", "", new ExtendedInputDialogSettings
                        {
                            NumericInputMode = NumericInputMode.Numeric,
                            TabTitleNumericString = "Купон",
                        }) as StringInputDialogResult)?.Result;

                        if (coupon_code != null)
                        {
                            // The same coupon code cannot be used twice on one order.
                            if (data.items.Any(x => x.coupon_code == coupon_code))
                            {
                                ctx.vm.ShowErrorPopup("Купон уже применен");
                                break;
                            }

                            // The coupon is accepted only when the call reports no error and the
                            // status is "ok".
                            var res = EcoApi.CheckCoupon(coupon_code, out var error2);
                            if (!string.IsNullOrEmpty(error2) || res.status != "ok")
                            {
                                ctx.vm.ShowErrorPopup("Купон не валиден " + coupon_code);
                                break;
                            }
                            tare.coupon_code = coupon_code;
                            // data.discount keeps a running total in the stored data. SetDiscount
                            // receives its own sum computed from the items.
                            data.discount += tare.price ?? 0;
                            // The discount equals the total price of all couponed items, each
                            // limited to its own line. For example, couponed items priced 50 and
                            // 70 give a sum of 120 and the pairs (line1, 50) and (line2, 70).
                            SetDiscount(data.items.Where(a => a.coupon_code != null).Sum(a => a.price.Value), PluginContext.Operations.GetOrderById(ctx.order.Id), ctx.os, data.items.Where(a => a.coupon_code != null).Select(a => (a.productId, a.price ?? 0)));
                        }
                        break;
                    }
                    case 1:
                        // Принять тару
                        PluginContext.Log.Info("Принять тару");
                        // The loop takes back one tare per pass until the cashier stops or an
                        // error occurs. This path does not change data.items.
                        while (true)
                        {
                            var cardResult = card ?? ctx.vm.ShowExtendedKeyboardDialog("iikoConnector for symelin: введите или отсканируйте код тары", "", checkBarcode: true, maxLength: int.MaxValue);
                            if (cardResult == null)
                                break;

                            // The code comes from whichever kind of result the dialog returned:
                            // typed text, a scanned barcode or a card track. It is null for any
                            // other kind.
                            var search_string = (cardResult as StringInputDialogResult)?.Result ?? (cardResult as BarcodeInputDialogResult)?.Barcode ?? (cardResult as CardInputDialogResult)?.Track2;
                            // Tare issued on this same order cannot be taken back in the same
                            // session.
                            if (data.items.Any(x => x.tare_code == search_string))
                            {
                                ctx.vm.ShowErrorPopup("Тара уже принята");
                                break;
                            }

                            var res = EcoApi.GetTare(search_string, out var error);
                            // Only tare that is "tare_on_hand_with_user" or "tare_on_hand" can be
                            // returned. Any other status, or a failed lookup, lets the cashier try
                            // another code.
                            if (!string.IsNullOrEmpty(error) || (res?.status != "tare_on_hand_with_user" && res?.status != "tare_on_hand"))
                            {
                                if (!ctx.vm.ShowYesNoPopup(error ?? GetStateDescription(res), "Выбрать другую тару?"))
                                {
                                    break;
                                }
                                else
                                {
                                    card = null;
                                    continue;
                                }
                            }

                            // Tare already bound to a user is returned plainly. Tare that is only
                            // on hand can optionally be bound to a phone number as it is returned.
                            if (res?.status == "tare_on_hand_with_user")
                                EcoApi.ReturnTare(search_string, out error);
                            else
                            {
                                var userOpts = ctx.vm.ShowYesNoCancelPopup("iikoConnector for symelin", "Вернуть тару с привязкой к номеру?");
                                // A cancelled popup leaves the loop without returning the tare.
                                if (userOpts == null)
                                    break;

                                if (userOpts.Value)
                                {
                                    var numberInput = ctx.vm.ShowExtendedInputDialog("iikoConnector for symelin", "Введите номер телефона", new ExtendedInputDialogSettings
                                    {
                                        EnablePhone = true,
                                        TabTitlePhone = "Телефон",
                                    }) as PhoneInputDialogResult;

                                    if (numberInput == null)
                                        break;

                                    // This return call also passes the entered phone number.
                                    EcoApi.ReturnTareUser(search_string, numberInput.PhoneNumber, out error);

                                }
                                else
                                    EcoApi.ReturnTare(search_string, out error);
                            }

                            // A failed return is shown and ends the loop.
                            if (!string.IsNullOrEmpty(error))
                            {
                                ctx.vm.ShowErrorPopup(error);
                                break;
                            }

                            if (!ctx.vm.ShowYesNoPopup("iikoConnector for symelin", "Тара возвращена\r\nВернуть еще тару?"))
                            {
                                break;
                            }
                            card = null;
                        }
                        break;
                    case 2:
                        // "Выдать тару"
                        PluginContext.Log.Info("Выдать тару");
                        // The loop issues one tare per pass. Each tare adds an order line and a
                        // TareData item, and can optionally take a coupon. With a given action the
                        // method returns after one attempt.
                        while (true)
                        {
                            var cardResult = card ?? ctx.vm.ShowExtendedKeyboardDialog("iikoConnector for symelin: введите или отсканируйте код тары", "", checkBarcode: true, maxLength: int.MaxValue);
                            if (cardResult == null)
                                break;

                            var search_string = (cardResult as StringInputDialogResult)?.Result ?? (cardResult as BarcodeInputDialogResult)?.Barcode ?? (cardResult as CardInputDialogResult)?.Track2;
                            // The same code cannot be issued twice on one order.
                            if (data.items.Any(x => x.tare_code == search_string))
                            {
                                ctx.vm.ShowErrorPopup("Тара уже выдана");
                                break;
                            }

                            var res = EcoApi.GetTare(search_string, out var error);
                            // Only tare that is "tare_ready_for_sale" or "tare_on_hand" can be
                            // issued. Tare bound to a user can be issued once its previous session
                            // is closed.
                            if (!string.IsNullOrEmpty(error) || (res?.status != "tare_ready_for_sale" && res?.status != "tare_on_hand"))
                            {
                                if(res?.status == "tare_on_hand_with_user")
                                {
                                    // When closing the previous session succeeds, execution falls
                                    // through and the tare is issued.
                                    if (ctx.vm.ShowYesNoPopup($"Стакан {res.tare?.shipment?.tare_type?.public_name} уже выдан. Завершить предыдущую сессию?", "Завершить активную сессию?"))
                                    {
                                        EcoApi.ReturnTare(search_string, out error);
                                        // A session that could not be closed keeps the cup from
                                        // being issued.
                                        if (!string.IsNullOrEmpty(error))
                                        {
                                            ctx.vm.ShowErrorPopup(error);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // A swipe-started call ends here. Otherwise, continue
                                        // prompts for a new code, because card is null on the
                                        // button path.
                                        if (action != null)
                                            return;
                                        else
                                            continue;
                                    }
                                }
                                else
                                {
                                    // In a swipe-started call, no popup is shown and the method
                                    // returns, while the finally block still saves the data.
                                    if (action != null)
                                        return;

                                    if (!ctx.vm.ShowYesNoPopup((error ?? GetStateDescription(res)), "Выбрать другую тару?"))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }

                            // The tare type's code selects which menu product is sold for this
                            // tare.
                            var tare_type = res.tare.shipment.tare_type.code;

                            var setting = curdata.FirstOrDefault(a => a.type.code == tare_type);
                            // Guid.Empty marks a type with no linked product yet.
                            if (setting == null || setting.product_id == Guid.Empty)
                            {
                                if (!ctx.vm.ShowYesNoPopup("Не настроена тара " + tare_type, "Выбрать другую тару?"))
                                    break;

                                if (action != null)
                                    return;

                                continue;
                            }

                            var product = PluginContext.Operations.GetProductById(setting.product_id);

                            // Adds one unit of the product for the order's first guest. The order
                            // is read again by Id before this and before each later edit, so each
                            // operation sees the order as it now stands.
                            var orderItem = ctx.os.AddOrderProductItem(1, product, PluginContext.Operations.GetOrderById(ctx.order.Id), ctx.order.Guests.FirstOrDefault(), null, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));

                            var instance = new TareData()
                            {
                                tare_code = search_string,
                                price = product.Price,
                                productId = orderItem.Id
                            };
                            PluginContext.Log.Info("Add tare item : " + JsonConvert.SerializeObject(instance));
                            // The item is added before the coupon prompt, so the tare stays
                            // recorded even if the coupon is refused.
                            data.items.Add(instance);

                            if (ctx.vm.ShowYesNoPopup("iikoConnector for symelin", "Ввести купон на бесплатное использование?"))
                            {
                                string coupon_code = (ctx.vm.ShowExtendedInputDialog("Введите купон", "", new ExtendedInputDialogSettings
                                {
                                    NumericInputMode = NumericInputMode.Numeric,
                                    TabTitleNumericString = "Купон",
                                }) as StringInputDialogResult)?.Result;

                                if (coupon_code != null)
                                {
                                    if (data.items.Any(x => x.coupon_code == coupon_code))
                                    {
                                        ctx.vm.ShowErrorPopup("Купон уже применен");
                                        // A duplicate coupon ends the loop. The issued tare stays
                                        // in the order without a coupon.
                                        break;
                                    }

                                    var res2 = EcoApi.CheckCoupon(coupon_code, out var error2);
                                    // An invalid coupon only shows an error. The tare stays issued
                                    // at full price.
                                    if (!string.IsNullOrEmpty(error2) || res2.status != "ok")
                                    {
                                        ctx.vm.ShowErrorPopup("Купон не валиден " + coupon_code);
                                    }
                                    else
                                    {
                                        instance.coupon_code = coupon_code;
                                        data.discount += product.Price;
                                        // The whole coupon discount is recalculated over all
                                        // couponed items, including this one.
                                        SetDiscount(data.items.Where(a => a.coupon_code != null).Sum(a => a.price.Value), PluginContext.Operations.GetOrderById(ctx.order.Id), ctx.os, data.items.Where(a => a.coupon_code != null).Select(a => (a.productId, a.price ?? 0)));
                                    }
                                }
                            }

                            // In a swipe-started call, the result is shown and the method returns.
                            // From the button, the cashier is asked whether to issue more tare.
                            if (instance.coupon_code == null)
                            {
                                if (action != null)
                                {
                                    ctx.vm.ShowOkPopup("iikoConnector for symelin", $"Позиция {product.Name} добавлена в заказ");
                                    return;
                                }
                                else
                                {
                                    if (!ctx.vm.ShowYesNoPopup("iikoConnector for symelin", $"Позиция {product.Name} добавлена в заказ\r\nДобавить еще тару?"))
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                if (action != null)
                                {
                                    ctx.vm.ShowOkPopup("iikoConnector for symelin", $"Купон применен к позиции {product.Name}  - скидка 100%");
                                    return;
                                }
                                else
                                {
                                    if (!ctx.vm.ShowYesNoPopup("iikoConnector for symelin", $"Купон применен к позиции {product.Name}  - скидка 100%\r\nДобавить еще тару?"))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        // The updated data is logged here, but it is written to the order in the
                        // finally block.
                        PluginContext.Log.Info("SaveData: " + JsonConvert.SerializeObject(data));
                        break;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // The data is written on every path past the chooser, including early returns and
                // exceptions, so items added before a failure stay recorded.
                ctx.os.AddOrderExternalData("Symelin:data", JsonConvert.SerializeObject(data), force: false, order: PluginContext.Operations.GetOrderById(ctx.order.Id), token: PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
            }
        }

        /// <summary>
        /// Sets the plugin's discount on an order to discount_sum, limited to the given order lines
        /// and amounts. It does nothing when the order is in the Bill status.
        /// </summary>
        public static void SetDiscount(decimal discount_sum, IOrder order, IOperationService os, IEnumerable<(Guid productId, decimal productSum)> itemsWithSum)
        {
            PluginContext.Log.Info("SetDiscount: " + discount_sum.ToString() + "\r\n" + JsonConvert.SerializeObject(itemsWithSum));

            // Only the first applied discount is compared. When it already has the same type and
            // sum, nothing is changed.
            var inner_disc = order.AppliedDiscounts.FirstOrDefault();
            if (inner_disc != null && inner_disc.Discount.DiscountType.Id == Discount.Id && inner_disc.DiscountSum == discount_sum)
            {
                PluginContext.Log.Info("Скидка уже присутствует");
                return;
            }

            if (order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill)
            {
                return;
            }
            // The old discount of this type is removed before the new total is applied, so only
            // one instance of it stays on the order.
            ClearDiscount(os, order);

            PluginContext.Log.Info("SetDiscount sum: " + discount_sum.ToString());
            PluginContext.Log.Info("DiscountType: " + Discount?.Name);

            try
            {
                // A sum of zero leaves the order with the discount cleared and no new one added.
                if (discount_sum > 0)
                {
                    os.AddFlexibleSumDiscount(discount_sum, Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
                    // The flexible sum is spread over the listed lines. For example, (line1, 50)
                    // and (line2, 70) put the 120 total only on those two lines.
                    os.ChangeSelectiveDiscount(itemsWithSum.ToList(), PluginContext.Operations.GetOrderById(order.Id), Discount, os.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Deletes the first discount on the order whose type matches Discount. Orders in the Bill
        /// status are left unchanged, and errors are logged.
        /// </summary>
        internal static void ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                if (PluginContext.Operations.GetOrderById(order.Id).Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill)
                {
                    return;
                }

                // ReferenceLoopHandling.Ignore lets the discount objects be serialized for the log
                // even when they reference each other.
                PluginContext.Log.Info("ClearDiscount " + JsonConvert.SerializeObject(PluginContext.Operations.GetOrderById(order.Id).Discounts, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                // Only one discount of this type is deleted per call.
                if (PluginContext.Operations.GetOrderById(order.Id).Discounts.FirstOrDefault(a => a.DiscountType.Id == Discount.Id) != null)
                {
                    PluginContext.Log.Info("Delete discount");
                    os.DeleteDiscount(PluginContext.Operations.GetOrderById(order.Id).Discounts.FirstOrDefault(a => a.DiscountType.Id == Discount.Id), PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
                else
                {
                    PluginContext.Log.Info("There is no discount");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        #region private members

        /// <summary>
        ///     Получить описание ошибки из ответа на запрос о статусе тары.
        /// </summary>
        /// <param name="response">Ответ на запрос.</param>
        /// <returns>Описание ошибки из ответа на запрос.</returns>
        private string GetStateDescription(TareResponse response)
        {
            // A missing status gives the generic text "error".
            if (string.IsNullOrEmpty(response.status))
                return "error";

            switch(response.status)
            {
                case "not_found": return "Тара не найдена";
                case "many_matches": return "Некорректный запрос";
                case "tare_ready_for_sale": return "Отсутствует активная сессия тары " + response.tare?.shipment?.tare_type?.public_name;
                case "tare_on_hand": return "Имеется активная сессия тары";
            }
            // Any status that is not listed, including "tare_on_hand_with_user", also gives
            // "error".
            return "error";
        }

        /// <summary>
        /// At startup, checks whether tare types are mapped to products. When nothing is mapped, it
        /// merges the service's types and asks an admin to open the settings form. A failed type
        /// lookup only shows a warning.
        /// </summary>
        private void InitTares()
        {
            try
            {
                var data = EcoApi.GetTareType(out var text);
                if (string.IsNullOrEmpty(text))
                {
                    // The prompt appears only when the stored list is empty or no type has a
                    // product. A single mapped type is enough to skip it.
                    if (TareSettings.GetData().Count == 0 || TareSettings.GetData().All(a => a.product_id == Guid.Empty))
                    {
                        var tareSettings = TareSettings.GetData();

                        foreach (var tare in data.tare_types)
                        {
                            if (!tareSettings.Any(x => x.type.code == tare.code))
                            {
                                tareSettings.Add(new TareSetting { product_id = Guid.Empty, type = tare });
                            }
                        }

                        // The UI operation is retried every 5 seconds for as long as it throws
                        // NotSupportedException. The loop exits after one successful attempt or
                        // any other error.
                        while (true)
                        {
                            try
                            {
                                // The lambda runs on a UI context supplied by the front, which
                                // provides vm for popups.
                                PluginContext.Operations.TryExecuteUiOperation((vm) =>
                                {
                                    var roles = PluginContext.Operations.GetCurrentUser().GetUserRoles().Select(a => a.Name);
                                    var myRoles = Properties.Settings.Default.roles.OfType<string>();

                                    var isAdmin = myRoles.Intersect(roles).Count() > 0;
                                    if (!isAdmin)
                                    {
                                        vm.ShowOkPopup("iikoConnector for symelin", $"Внимание! Настройка тары не завершена. Обратитесь к менеджеру для заврешения настройк перед использованием плагина.", "Закрыть");
                                        return;
                                    }

                                    // An admin can decline the prompt. It will appear again at the
                                    // next start while nothing is mapped.
                                    if (vm.ShowOkCancelPopup("iikoConnector for symelin", $"Внимание! Настройка тары не завершена, выполните настройку типов тары.", "Настроить тару", "Закрыть"))
                                    {
                                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            var form = new TareSettingsForm(tareSettings, vm);
                                            form.ShowDialog();

                                            if (form.Success)
                                            {
                                                for (int i = 0; i < form.TareSettings.Count; i++)
                                                {
                                                    // As in the menu action, products are copied back by
                                                    // index, and the list is saved even when the form
                                                    // was cancelled.
                                                    tareSettings[i].product_id = form.TareSettings[i].product_id;
                                                }
                                            }
                                            TareSettings.Save();
                                        });

                                    }
                                });
                                break;
                            }
                            catch (NotSupportedException)
                            {
                                Thread.Sleep(5000);
                            }
                            catch (Exception e)
                            {
                                // Any other failure is not the front starting up: it is logged
                                // and the start goes on.
                                PluginContext.Log.Error(e.ToString());
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The service's error text is shown as a warning prefixed with the plugin
                    // name.
                    PluginContext.Operations.AddWarningMessage("Symelin: " + text, PluginName);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>Set when InitializeUiDispatcher started the WPF Application, so only that one is shut down.</summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Starts a WPF Application on a dedicated STA thread when none exists. It blocks until the
        /// application has started, so Application.Current and its Dispatcher are ready when the
        /// constructor continues.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            // An Application that already exists in the process is reused and left in the host's
            // control.
            if (Application.Current != null)
                return;
            ownsUiDispatcher = true;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // With OnExplicitShutdown, closing the last form does not stop the dispatcher.
                    // Only the shutdown in ShutdownUiDispatcher does.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;

                    // The handler removes itself after signalling once, and it holds no further
                    // reference to the event.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;
                    app.Run();
                });

                // WPF windows need a single-threaded apartment, so this must be set before the
                // thread starts.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // The using block disposes the event only after WaitOne returns, which happens
                // only after Set, so the event is never used after it is disposed.
                uiThreadStartedSignal.WaitOne();
            }



        }

        /// <summary>
        /// BeginInvokeShutdown queues the shutdown on the dispatcher and returns without waiting
        /// for it to finish.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            // An Application that the host started is left running.
            if (ownsUiDispatcher)
                System.Windows.Application.Current.Dispatcher.BeginInvokeShutdown(
            System.Windows.Threading.DispatcherPriority.Normal);
        }

        #endregion
    }
}
