using System.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace iikoConnectorForSymelin.Tests
{
    /// <summary>Jobs 1 and 3 to 7 through the plug-in's own handlers, on the stand-in front and container service.</summary>
    public class OrderJobTests : PluginHarness
    {
        [Fact]
        public void IssueContainers()
        {
            Press("2", "C001", "no", "yes", "C002", "no", "no");

            Assert.All(Order.Items, item => Assert.Same(Cup, item.Product));
            Assert.Equal(new[] { ("C001", 50m, Order.Items[0].Id), ("C002", 50m, Order.Items[1].Id) },
                Data().items.Select(t => (t.tare_code, t.price.Value, t.productId)));
        }

        [Fact]
        public void IssueUnknownCodeAsksForAnotherAndLeavesTheOrder()
        {
            Press("2", "X999", "no");

            Assert.Empty(Order.Items);
            Assert.Contains("Тара не найдена", Screen.ToString());
        }

        [Fact]
        public void IssueClosesTheSessionOfACupStillWithAUser()
        {
            Press("2", "C004", "yes", "no", "no");

            Assert.Equal("tare_ready_for_sale", Tare("C004").status);
            Assert.Equal("C004", Data().items.Single().tare_code);
        }

        [Fact]
        public void IssueWithCouponMakesTheItemFreeOnce()
        {
            Press("2", "C001", "yes", "1001", "yes", "C002", "yes", "1001");

            var discount = Order.Discounts.Single();
            Assert.Equal((Setting("discount_type"), 50m), (discount.DiscountType.Name, discount.DiscountSum));
            Assert.Equal(new[] { (Order.Items[0].Id, 50m) }, discount.SelectiveItems);
            Assert.Equal(new[] { "1001", null }, Data().items.Select(t => t.coupon_code));
            Assert.Contains("Купон уже применен", Screen.ToString());
        }

        [Fact]
        public void TakeContainersBack()
        {
            Press("1", "C003", "yes", "+79990001122", "yes", "B002", "no", "no");

            Assert.Equal(("tare_ready_for_sale", "+79990001122"), (Tare("C003").status, Tare("C003").phone));
            Assert.Equal(("tare_ready_for_sale", null), (Tare("B002").status, Tare("B002").phone));

            Press("1", "C003", "no");
            Assert.Contains("Отсутствует активная сессия тары", Screen.ToString());
        }

        [Fact]
        public void ApplyCouponsRebuildsTheDiscount()
        {
            Press("2", "C001", "no", "yes", "C002", "no", "no");

            Press("0", "1001");
            Assert.Equal(50m, Order.Discounts.Single().DiscountSum);
            Press("0", "1002");

            var discount = Order.Discounts.Single();
            Assert.Equal(100m, discount.DiscountSum);
            Assert.Equal(Order.Items.Select(i => (i.Id, 50m)), discount.SelectiveItems);
        }

        [Fact]
        public void ApplyCouponRefusals()
        {
            Press("0");
            Assert.Contains("Не найдена тара в заказе", Screen.ToString());

            Press("2", "C001", "no", "no");
            Press("0", "1003");
            Assert.Contains("Купон не валиден 1003", Screen.ToString());
            Assert.Empty(Order.Discounts);
        }

        [Fact]
        public void ScanIssuesReturnsOrPassesThrough()
        {
            Assert.True(Scan("https://cups-qr.example/?q=C001", "no"));
            Assert.Equal("https://cups-qr.example/?q=C001", Data().items.Single().tare_code);
            Assert.Same(Cup, Order.Items.Single().Product);

            Assert.True(Scan("https://cups-qr.example/?q=C003", "0", "no", "no"));
            Assert.Contains("Вернуть тару", Screen.ToString());
            Assert.Equal("tare_ready_for_sale", Tare("C003").status);

            Screen.GetStringBuilder().Clear();
            Assert.False(Scan("7770001"));
            Assert.Empty(Screen.ToString());
        }

        [Fact]
        public void ReceiptReportsEachContainer()
        {
            var empty = new Order();
            Front.Orders.Add(empty);
            Front.CashChequePrinting.Fire(empty.Id);
            Assert.Equal(new[] { "C003", "C004", "B002" }, Service.Data.containers.Where(c => c.status != "tare_ready_for_sale").Select(c => c.code));

            Press("2", "C001", "no", "yes", "C002", "yes", "1001", "no");
            Front.CashChequePrinting.Fire(Order.Id);

            Assert.Equal(("tare_on_hand", "tare_on_hand"), (Tare("C001").status, Tare("C002").status));
            Assert.True(Service.Data.coupons.Single(c => c.code == "1001").used);
        }

        [Fact]
        public void StartWarnsWhenTheServiceIsDown()
        {
            // The other start branches run the UI operation, whose lambda touches WPF and so cannot
            // run under Mono: InitTares would retry it for ever.
            Service.Dispose();
            InitTares();

            Assert.Contains(Front.Messages, m => m.StartsWith("warning: Symelin: Symelin: "));
        }
    }
}
