// Stand-in for the POS front's API: the data that the plug-in in src/ reads, with plain classes
// that the stand-in front (Front.cs) and its host fill.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
    }

    public interface IProductSize { }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        IEnumerable<IOrderItem> Items { get; }
        IEnumerable<IOrderGuestItem> Guests { get; }
        IEnumerable<IDiscountItem> Discounts { get; }
        IEnumerable<IAppliedDiscount> AppliedDiscounts { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
    }

    public interface IOrderProductItem : IOrderItem { }

    public interface IOrderGuestItem { }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public OrderStatus Status { get; set; }
        public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
        public List<Guest> Guests { get; } = new List<Guest> { new Guest { Name = "Гость 1" } };
        public List<DiscountItem> Discounts { get; } = new List<DiscountItem>();
        IEnumerable<IOrderItem> IOrder.Items => Items;
        IEnumerable<IOrderGuestItem> IOrder.Guests => Guests;
        IEnumerable<IDiscountItem> IOrder.Discounts => Discounts;
        IEnumerable<IAppliedDiscount> IOrder.AppliedDiscounts => Discounts;
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public Guest Guest { get; set; }
    }

    public class Guest : IOrderGuestItem
    {
        public string Name { get; set; }
    }

    /// <summary>A discount of the order; a selective one names the items and the sums it covers.</summary>
    public class DiscountItem : IDiscountItem, IAppliedDiscount
    {
        public IDiscountType DiscountType { get; set; }
        public decimal DiscountSum { get; set; }
        public List<(Guid productId, decimal productSum)> SelectiveItems { get; set; }
        IDiscountItem IAppliedDiscount.Discount => this;
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
        IReadOnlyList<IRole> Roles { get; }
    }

    public interface IRole
    {
        string Name { get; }
    }

    public interface ICredentials { }

    public class User : IUser
    {
        public string Name { get; set; }
        public List<Role> Roles { get; } = new List<Role>();
        IReadOnlyList<IRole> IUser.Roles => Roles;
    }

    public class Role : IRole
    {
        public string Name { get; set; }
    }

    public class Credentials : ICredentials { }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        string Name { get; }
    }

    public class Terminal : ITerminal
    {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>What a plug-in adds to a receipt; the plug-in in src/ adds nothing and returns null.</summary>
    public class CashCheque { }
}

namespace Resto.Front.Api.Data.View
{
    public enum NumericInputMode { All, Numeric }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
    }

    public interface IInputDialogResult { }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) { Result = result; }
        public string Result { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) { Barcode = barcode; }
        public string Barcode { get; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) { Track2 = track2; }
        public string Track2 { get; }
    }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public PhoneInputDialogResult(string phoneNumber) { PhoneNumber = phoneNumber; }
        public string PhoneNumber { get; }
    }
}
