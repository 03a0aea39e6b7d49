// Stand-in for the POS front's API (assembly Resto.Front.Api), written from the calls that the
// plug-in in src/ makes. It is not the front: the host (a test or the example) sets PluginContext.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        FrontEvent<(CardInputDialogResult card, IOrder order, IOperationService os, IViewManager vm), bool> OrderEditCardSlided { get; }
        FrontEvent<Guid, CashCheque> CashChequePrinting { get; }
    }

    /// <summary>A notification of the front: handlers stay subscribed until their IDisposable is disposed.</summary>
    public sealed class FrontEvent<TArg, TResult>
    {
        private readonly List<Func<TArg, TResult>> handlers = new List<Func<TArg, TResult>>();

        public IDisposable Subscribe(Func<TArg, TResult> handler)
        {
            handlers.Add(handler);
            return new Registration(() => handlers.Remove(handler));
        }

        /// <summary>Called by the host: every handler gets the argument, and their answers come back in order.</summary>
        public List<TResult> Fire(TArg arg)
        {
            var results = new List<TResult>();
            foreach (var handler in handlers.ToArray())
                results.Add(handler(arg));
            return results;
        }
    }

    public sealed class Registration : IDisposable
    {
        private Action undo;
        public Registration(Action undo) { this.undo = undo; }
        public void Dispose() { undo?.Invoke(); undo = null; }
    }

    public interface IOperationService
    {
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IOperationService os)> callback);
        void TryExecuteUiOperation(Action<IViewManager> operation);
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);

        IEnumerable<IDiscountType> GetDiscountTypes();
        IProduct GetProductById(Guid id);
        IEnumerable<IProduct> GetActiveProducts();
        IEnumerable<ITerminal> GetTerminals();
        IUser GetCurrentUser();
        ICredentials AuthenticateByPin(string pin);

        IOrder GetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool force, IOrder order, ICredentials token);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        IDiscountItem ChangeSelectiveDiscount(IList<(Guid productId, decimal productSum)> items, IOrder order, IDiscountType discountType, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module a plug-in needs; the front starts it only under that licence.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    // src/ imports this namespace and uses nothing in it.
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute { }
}

namespace Resto.Front.Api.Data.License
{
    /// <summary>Stand-in for the front's licence check: no licence can be had here, so every module is refused.</summary>
    public static class ModuleLicense
    {
        public static bool IsGranted(int moduleId) => false;
    }
}

namespace Resto.Front.Api.Data.Payments
{
    // src/ imports this namespace and uses nothing in it.
    public interface IPaymentType { }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Thrown when an order is changed in a way the front does not allow.</summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class UserExtensions
    {
        public static IEnumerable<IRole> GetUserRoles(this IUser user) => user.Roles;
    }
}
