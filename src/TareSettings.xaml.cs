/*
 * Shows a window listing each tare type as a button next to the name of the product assigned to
 * it, and lets the user reassign that product by entering an article number. The constructor
 * copies the settings, then Init builds one row per setting into tareList. Each button click runs
 * through HandleInput, which minimises the window while the POS input dialogs run and restores it
 * afterwards. Success is true only after the OK button; every other way of closing leaves it
 * false.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace iikoConnectorForSymelin
{
    /// <summary>
    /// Interaction logic for TareSettings.xaml
    /// </summary>
    public partial class TareSettingsForm : Window
    {
        Guid orderId;
        /// <summary>
        /// View manager given by the caller; every input and popup dialog this form opens goes
        /// through it.
        /// </summary>
        IViewManager vm;


        public List<TareSetting> TareSettings { get; set; }
        /// <summary>
        /// Works on copies of the list and of its TareSetting objects, so edits to product_id reach
        /// the caller's items only when it copies them back after OK.
        /// </summary>
        public TareSettingsForm(List<TareSetting> tareSettings, IViewManager vm)
        {
            InitializeComponent();
            this.vm = vm;
            this.TareSettings = tareSettings.Select(a => new TareSetting { type = a.type, product_id = a.product_id }).ToList();
            this.Init();
        }
        public void Init()
        {
            UpdateDataContext();

            foreach (var tareSetting in this.TareSettings)
            {

                // Each setting gets its own white grid holding a product name label and a button,
                // stacked inside tareList.
                Grid g = new Grid();
                g.Background = Brushes.White;
                g.RowDefinitions.Add(new RowDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition());

                var textBlock = new TextBlock();
                textBlock.FontSize = 16;
                textBlock.Margin = new Thickness(15);
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                textBlock.VerticalAlignment = VerticalAlignment.Center;

                // Guid.Empty marks a setting with no product, shown in bold as not assigned.
                if(tareSetting.product_id == Guid.Empty)
                {
                    textBlock.Text = "Не назначено!";
                    textBlock.FontWeight = FontWeights.Bold;
                }
                else
                {
                    // The stored id is looked up as is; a product removed since it was assigned
                    // fails the lookup and is shown as not assigned, so it can be assigned again.
                    try
                    {
                        var product = PluginContext.Operations.GetProductById(tareSetting.product_id);
                        textBlock.Text = product.Name;
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        textBlock.Text = "Не назначено!";
                        textBlock.FontWeight = FontWeights.Bold;
                    }
                }

                g.Children.Add(textBlock);
                Grid.SetRow(textBlock, 0);
                Grid.SetColumn(textBlock, 2);
                
                var button = new Button();
                button.FontSize = 16;
                button.Margin = new Thickness(15);
                button.Height = 50;
                // The click handler captures this row's setting and textBlock, so each button
                // updates only its own row.
                button.Content = tareSetting.type.public_name;
                button.Click += (object o, RoutedEventArgs e) =>
                {
                    this.HandleInput(() =>
                    {
                        // Repeats until the user cancels input or confirms a found product; an
                        // unknown article or a declined confirmation asks again.
                        while (true)
                        {
                            var result = this.vm.ShowExtendedInputDialog("Введите артикул позиции", "", new ExtendedInputDialogSettings()
                            {
                                NumericInputMode = NumericInputMode.All,
                                TabTitleNumericString = "Артикул",
                            }, null, null);

                            // A null result means the input was cancelled, and the setting keeps
                            // its previous product.
                            if (result == null)
                                return;

                            // A result that is not a StringInputDialogResult gives a null number,
                            // so the lookup below searches for a product whose Number is null.
                            var number = (result as StringInputDialogResult)?.Result;
                            // Only active products are searched and the first with an equal
                            // article number is taken, so duplicate numbers resolve to whichever
                            // comes first.
                            Resto.Front.Api.Data.Assortment.IProduct product = PluginContext.Operations.GetActiveProducts().FirstOrDefault((a) => { return a.Number == number; });
                            
                            if (product == null)
                            {
                                this.vm.ShowErrorPopup($"Не найден продукт с артикулом {number}");
                                continue;
                            }

                            if (!this.vm.ShowOkCancelPopup("iikoConnector for symelin", $"Подтвердите позицию {product.Name}"))
                                continue;
                            
                            textBlock.Text = product.Name;
                            textBlock.FontWeight = FontWeights.Normal;
                            // The label and the copied setting change together only after
                            // confirmation, so the row shows what TareSettings will hold.
                            tareSetting.product_id = product.Id;

                            break;
                            
                        }

                    });
                    
                };
                g.Children.Add(button);
                Grid.SetRow(button, 0);
                Grid.SetColumn(button, 0);

                tareList.Children.Add(g);
            }
        }

        void UpdateDataContext()
        {
            InfoModel model = new InfoModel();

            // Logs the model as JSON each time the context is refreshed: once on Init and after
            // every HandleInput.
            PluginContext.Log.Info(JsonConvert.SerializeObject(model));
            this.DataContext = model;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        public void HandleInput(Action action)
        {
            // Minimised while the action runs; exceptions are logged rather than rethrown, and
            // finally restores the window and refreshes the DataContext however the action ends.
            WindowState = WindowState.Minimized;
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                WindowState = WindowState.Normal;
                UpdateDataContext();
            }
        }

        /// <summary>
        /// The Checkout, Earn and withdraw handlers only close the form, leaving Success false.
        /// </summary>
        private void Checkout_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void Earn_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void withdrawButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool Success { get; set; }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // The only handler that sets Success to true before closing.
            this.Success = true;
            this.Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Success = false;
            this.Close();
        }
    }

}
