// Stand-in for the POS front itself: an in-memory front holding products, discount types, the
// current user and orders, changing orders as the front would. It is not the front; sign-in is not
// rebuilt (AuthenticateByPin checks nothing). The host creates it, fills it and calls Install().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class Front : IOperationService, INotificationService, IIntegrationService, ILog
    {
        private readonly string dataStorageDirectory;
        private readonly TextWriter log;
        private readonly Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>> orderEditButtons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        private readonly Dictionary<string, Action<(IViewManager vm, IOperationService os)>> pluginsMenuButtons = new Dictionary<string, Action<(IViewManager, IOperationService)>>();
        private readonly Dictionary<(Guid, string), string> externalData = new Dictionary<(Guid, string), string>();

        public Front(string dataStorageDirectory, TextWriter log)
        {
            this.dataStorageDirectory = dataStorageDirectory;
            this.log = log;
        }

        public List<Product> Products { get; } = new List<Product>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<Order> Orders { get; } = new List<Order>();
        public User CurrentUser { get; set; } = new User { Name = "Кассир" };
        public Terminal Terminal { get; } = new Terminal { Name = "Касса 1" };
        /// <summary>The screen that UI operations run on; while it is null the front is not ready for them.</summary>
        public IViewManager ViewManager { get; set; }
        /// <summary>Error and warning messages shown to the cashier, as "error: text" or "warning: text".</summary>
        public List<string> Messages { get; } = new List<string>();

        public FrontEvent<(CardInputDialogResult card, IOrder order, IOperationService os, IViewManager vm), bool> OrderEditCardSlided { get; } = new FrontEvent<(CardInputDialogResult, IOrder, IOperationService, IViewManager), bool>();
        public FrontEvent<Guid, CashCheque> CashChequePrinting { get; } = new FrontEvent<Guid, CashCheque>();

        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        public void PressOrderEditButton(string caption, Order order, IViewManager vm) => orderEditButtons[caption]((order, this, vm));

        public void PressPluginsMenuButton(string caption, IViewManager vm) => pluginsMenuButtons[caption]((vm, this));

        public string GetDataStorageDirectoryPath() => dataStorageDirectory;

        public void Info(string message) => log.WriteLine("INFO " + message);

        public void Error(string message) => log.WriteLine("ERROR " + message);

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            orderEditButtons.Add(caption, callback);
            return new Registration(() => orderEditButtons.Remove(caption));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IOperationService os)> callback)
        {
            pluginsMenuButtons.Add(caption, callback);
            return new Registration(() => pluginsMenuButtons.Remove(caption));
        }

        public void TryExecuteUiOperation(Action<IViewManager> operation)
        {
            if (ViewManager == null)
                throw new NotSupportedException("The front's screen is not ready.");
            operation(ViewManager);
        }

        public void AddErrorMessage(string message, string source) => Messages.Add($"error: {source}: {message}");

        public void AddWarningMessage(string message, string source) => Messages.Add($"warning: {source}: {message}");

        public IEnumerable<IDiscountType> GetDiscountTypes() => DiscountTypes;

        public IProduct GetProductById(Guid id) => Products.FirstOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException("No product " + id);

        public IEnumerable<IProduct> GetActiveProducts() => Products;

        public IEnumerable<ITerminal> GetTerminals() => new[] { Terminal };

        public IUser GetCurrentUser() => CurrentUser;

        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public IOrder GetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id) ?? throw new KeyNotFoundException("No order " + id);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) => externalData.TryGetValue((order.Id, key), out var value) ? value : null;

        public void AddOrderExternalData(string key, string value, bool force, IOrder order, ICredentials token) => externalData[(order.Id, key)] = value;

        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials)
        {
            var item = new OrderProductItem { Product = product, Amount = amount, Guest = (Guest)guest };
            Editable(order).Items.Add(item);
            return item;
        }

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) =>
            Editable(order).Discounts.Add(new DiscountItem { DiscountType = discountType, DiscountSum = sum });

        public IDiscountItem ChangeSelectiveDiscount(IList<(Guid productId, decimal productSum)> items, IOrder order, IDiscountType discountType, ICredentials credentials)
        {
            var edited = Editable(order);
            var discount = edited.Discounts.FirstOrDefault(d => d.DiscountType.Id == discountType.Id)
                ?? throw new ConstraintViolationException("The order has no discount " + discountType.Name);
            if (items.Any(i => edited.Items.All(x => x.Id != i.productId)))
                throw new ConstraintViolationException("A selective discount names an item that is not in the order.");
            discount.SelectiveItems = items.ToList();
            return discount;
        }

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials)
        {
            if (!Editable(order).Discounts.Remove((DiscountItem)discount))
                throw new ConstraintViolationException("The order has no such discount.");
        }

        private Order Editable(IOrder order)
        {
            var stored = (Order)GetOrderById(order.Id);
            if (stored.Status != OrderStatus.New)
                throw new ConstraintViolationException("The order is not open.");
            return stored;
        }
    }
}
