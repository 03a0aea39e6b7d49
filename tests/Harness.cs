using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using ContainerService;
using iikoConnectorForSymelin;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Xunit;

// PluginContext and the settings are static: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iikoConnectorForSymelin.Tests
{
    /// <summary>
    /// A new stand-in front and container service for each test, on one data folder that is set
    /// before SymelinPugin's static tare.json storage is first touched.
    /// </summary>
    public class Harness : IDisposable
    {
        private static readonly string DataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "symelin-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        private static readonly SettingsBase Settings = (SettingsBase)typeof(EcoApi).Assembly.GetType("iikoConnectorForSymelin.Properties.Settings").GetProperty("Default").GetValue(null);

        static Harness()
        {
            // Mono's settings provider reads the config of the entry assembly, and a test run has none,
            // so the settings in the tests' App.config are applied here.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/iikoConnectorForSymelin.Properties.Settings");
            foreach (SettingElement setting in section.Settings)
                Settings[setting.Name] = setting.Value.ValueXml.InnerText;
        }

        public readonly Front Front;
        public readonly ContainerServer Service;
        public readonly StringWriter Screen = new StringWriter();

        public Harness()
        {
            Front = new Front(DataFolder, new StringWriter());
            Front.Install();
            Service = new ContainerServer(Setting("server"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tare-service.json"), TimeSpan.FromHours(1));
            SetTokens("", "");
        }

        public void Dispose() => Service.Dispose();

        public static string File(string name) => Path.Combine(DataFolder, name);

        public static string Setting(string name) => (string)Settings[name];

        public static void SetTokens(string access, string refresh)
        {
            Settings["token_access"] = access;
            Settings["token_refresh"] = refresh;
        }

        /// <summary>The cashier's screen: each dialog takes the next answer, and everything shown is written to Screen.</summary>
        public IViewManager Answers(params string[] answers) => new TextViewManager(new StringReader(string.Join("\n", answers)), Screen);

        public static object CallInternal(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target is Type ? null : target, args);
        }

        public Container Tare(string code) => Service.Data.containers.Single(c => c.code == code);
    }

    /// <summary>
    /// The front creates SymelinPugin, and its constructor registers ButtonClick, OrderEditCardSlided and
    /// CashChequePrinting, then runs InitTares. Under Mono the constructor cannot run: its first call starts
    /// the WPF dispatcher, and Mono has no PresentationFramework. So the plug-in object is made without its
    /// constructor and these same private methods are registered with the stand-in front as the constructor
    /// does; from there on everything is the plug-in's own code.
    /// </summary>
    public class PluginHarness : Harness
    {
        public readonly Product Cup = new Product { Name = "Стакан многоразовый", Number = "101", Price = 50 };
        public readonly Order Order = new Order();
        public readonly Action InitTares;

        public PluginHarness()
        {
            Front.Products.Add(Cup);
            Front.DiscountTypes.Add(new DiscountType { Name = Setting("discount_type") });
            Front.Orders.Add(Order);
            MapCup();

            var plugin = FormatterServices.GetUninitializedObject(typeof(SymelinPugin));
            T Handler<T>(string name) where T : Delegate =>
                (T)typeof(SymelinPugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(T), plugin);
            Front.AddButtonToOrderEditScreen("Symelin", Handler<Action<(IOrder, IOperationService, IViewManager)>>("ButtonClick"));
            Front.OrderEditCardSlided.Subscribe(Handler<Func<(CardInputDialogResult, IOrder, IOperationService, IViewManager), bool>>("OrderEditCardSlided"));
            Front.CashChequePrinting.Subscribe(Handler<Func<Guid, CashCheque>>("CashChequePrinting"));
            InitTares = Handler<Action>("InitTares");
        }

        // Mono runs SymelinPugin's static initializer when it compiles a method that touches it: this one
        // is compiled only after the base constructor has set the data folder.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MapCup()
        {
            SymelinPugin.TareSettings.GetData().Clear();
            SymelinPugin.TareSettings.GetData().Add(new TareSetting { type = new TareType { code = "cup" }, product_id = Cup.Id });
        }

        public void Press(params string[] answers) => Front.PressOrderEditButton("Symelin", Order, Answers(answers));

        public bool Scan(string track2, params string[] answers) =>
            Front.OrderEditCardSlided.Fire((new CardInputDialogResult(track2), Order, Front, Answers(answers))).Single();

        public SymelinData Data() => Newtonsoft.Json.JsonConvert.DeserializeObject<SymelinData>(Front.TryGetOrderExternalDataByKey(Order, "Symelin:data"));
    }
}
