/*
 * Runs the order jobs through the plug-in's own handlers. Each Press opens the Symelin button on
 * the one order, and the listed answers are read by the dialogs in turn. The tests then check the
 * order's items and discounts, its saved tare data, container status in the service, and what the
 * screen or front showed. They rely on the service's data: C003, C004 and B002 start outside
 * tare_ready_for_sale. Coupons 1001 and 1002 are accepted and 1003 is not.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Xunit;

namespace iikoConnectorForSymelin.Tests
{
    /// <summary>Jobs 1 and 3 to 7 through the plug-in's own handlers, on the stand-in front and container service.</summary>
    public class OrderJobTests : PluginHarness
    {
        [Fact]
        public void IssueContainers()
        {
            // Job 2 issues two cups without coupons; each item gets the mapped Cup product, and
            // its tare entry carries the price of 50 and that item's Id.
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
            // C004 still has a user, and the "yes" answer closes its session, so the service shows
            // it ready for sale while it is issued to this order.
            Press("2", "C004", "yes", "no", "no");

            Assert.Equal("tare_ready_for_sale", Tare("C004").status);
            Assert.Equal("C004", Data().items.Single().tare_code);
        }

        [Fact]
        public void IssueRefusesACupWhoseSessionCannotBeClosed()
        {
            // Another till takes the cup back while the cashier is asked to close its session.
            var screen = new TextViewManager(new AnswersThen("2\nC004\nyes\nno\nno", "yes", () => Tare("C004").status = "tare_ready_for_sale"), Screen);
            Front.PressOrderEditButton("Symelin", Order, screen);

            Assert.Empty(Order.Items);
            Assert.Contains("[error] {\"help_message\":\"Тара не находится в обращении\"}", Screen.ToString());
        }

        /// <summary>
        /// Reads answers like a plain StringReader but runs then every time the line returned
        /// equals answer.
        /// </summary>
        private sealed class AnswersThen : StringReader
        {
            private readonly string answer;
            private readonly Action then;

            public AnswersThen(string answers, string answer, Action then) : base(answers) => (this.answer, this.then) = (answer, then);

            public override string ReadLine()
            {
                var line = base.ReadLine();
                if (line == answer)
                    then();
                return line;
            }
        }

        [Fact]
        public void IssueWithCouponMakesTheItemFreeOnce()
        {
            // The second cup offers coupon 1001 again and is refused, so one discount of 50 covers
            // only the first item and the second entry keeps no coupon.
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
            // Job 1 takes C003 back with a phone number and B002 without one; both become ready
            // for sale, and only C003 keeps the phone.
            Press("1", "C003", "yes", "+79990001122", "yes", "B002", "no", "no");

            Assert.Equal(("tare_ready_for_sale", "+79990001122"), (Tare("C003").status, Tare("C003").phone));
            Assert.Equal(("tare_ready_for_sale", null), (Tare("B002").status, Tare("B002").phone));

            // A second return of C003 is refused because its session is already closed.
            Press("1", "C003", "no");
            Assert.Contains("Отсутствует активная сессия тары", Screen.ToString());
        }

        [Fact]
        public void ApplyCouponsRebuildsTheDiscount()
        {
            Press("2", "C001", "no", "yes", "C002", "no", "no");

            // Each coupon press rebuilds the single discount rather than adding another: 50 after
            // 1001, then 100 after 1002, 50 for each item.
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
            // A scanned link is kept whole as the tare code, and true tells the front that the
            // scan was handled.
            Assert.True(Scan("https://cups-qr.example/?q=C001", "no"));
            Assert.Equal("https://cups-qr.example/?q=C001", Data().items.Single().tare_code);
            Assert.Same(Cup, Order.Items.Single().Product);

            // C003 is in use, so the scan shows a choice that includes returning it; answering "0"
            // returns the cup.
            Assert.True(Scan("https://cups-qr.example/?q=C003", "0", "no", "no"));
            Assert.Contains("Вернуть тару", Screen.ToString());
            Assert.Equal("tare_ready_for_sale", Tare("C003").status);

            Screen.GetStringBuilder().Clear();
            // A track that is not such a link is passed on: the handler returns false and shows
            // nothing.
            Assert.False(Scan("7770001"));
            Assert.Empty(Screen.ToString());
        }

        [Fact]
        public void ReceiptReportsEachContainer()
        {
            var empty = new Order();
            Front.Orders.Add(empty);
            // Printing an order with no tare entries leaves every container status as it was.
            Front.CashChequePrinting.Fire(empty.Id);
            Assert.Equal(new[] { "C003", "C004", "B002" }, Service.Data.containers.Where(c => c.status != "tare_ready_for_sale").Select(c => c.code));

            // After this, the receipt marks both issued cups as on hand and coupon 1001 as used,
            // with no message to the cashier.
            Press("2", "C001", "no", "yes", "C002", "yes", "1001", "no");
            Front.CashChequePrinting.Fire(Order.Id);

            Assert.Equal(("tare_on_hand", "tare_on_hand"), (Tare("C001").status, Tare("C002").status));
            Assert.True(Service.Data.coupons.Single(c => c.code == "1001").used);
            Assert.Empty(Front.Messages);

            // A reprint reports the coupon again, which the service refuses: the cashier is told.
            Front.CashChequePrinting.Fire(Order.Id);
            Assert.Contains("тара C002 не учтена: ", Front.Messages.Single());
        }

        [Fact]
        public void StartWarnsWhenTheServiceIsDown()
        {
            // The other start branches run the UI operation, whose lambda touches WPF and so cannot
            // run under Mono.
            Service.Dispose();
            // With the service gone, InitTares only adds a warning through the front.
            InitTares();

            Assert.Contains(Front.Messages, m => m.StartsWith("warning: Symelin: Symelin: "));
        }

        [Fact]
        public async Task StartGoesOnWhenTheSettingsPromptFails()
        {
            // Nothing is mapped, so the start prompts; under Mono the prompt fails each time it runs.
            SymelinPugin.TareSettings.GetData().Clear();
            Front.ViewManager = Answers();

            // The test passes only if InitTares returns before the 30-second delay ends, even
            // though the prompt fails.
            var start = Task.Run(InitTares);
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(30))));
        }
    }
}
