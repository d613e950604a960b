/*
 * Shows a product title and a hint line in a reusable header, with both texts exposed as bindable
 * properties that can be set from markup or code. A change to either property, and the Loaded
 * event, copy the current values into the two text elements.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorbeZa.UI.Controls;

public partial class BrandHeader : UserControl
{
    public static readonly DependencyProperty ProductTitleProperty = DependencyProperty.Register(
        nameof(ProductTitle), typeof(string), typeof(BrandHeader),
        new PropertyMetadata("DaldeVex Design", OnTextChanged));

    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint), typeof(string), typeof(BrandHeader),
        new PropertyMetadata("Parametric generator", OnTextChanged));

    public string ProductTitle
    {
        get => (string)GetValue(ProductTitleProperty);
        set => SetValue(ProductTitleProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public BrandHeader()
    {
        InitializeComponent();
        // WPF does not raise the change callback for a property's default value, so without this
        // call the two default strings would never reach the text elements.
        Loaded += (_, _) => Apply();
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BrandHeader bh) bh.Apply();
    }

    private void Apply()
    {
        // The callback can fire before the named text elements exist, for example during
        // initialisation; the Loaded handler then applies the values later.
        if (ProductBlock == null) return;
        ProductBlock.Text = ProductTitle;
        HintBlock.Text = Hint;
    }
}
