using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Toolbox.Installer.Common;

/// <summary>
/// The layout every page sits in: the window header, the logo, the header and description texts
/// of the page's MainLayoutViewModel (its DataContext), and below them the page's own controls.
/// </summary>
[ContentProperty(nameof(PageContent))]
public partial class MainLayout : UserControl
{
  public MainLayout()
  {
    InitializeComponent();
  }

  /// <summary>
  /// The controls that a page puts inside &lt;MainLayout&gt;, usually its button panel.
  /// </summary>
  public object? PageContent
  {
    get => PageContentHost.Content;
    set => PageContentHost.Content = value;
  }
}

/// <summary>
/// Shows the product name, the second value, in place of "{0}" in the text that is the first.
/// </summary>
public sealed class ProductNameFormatter : IMultiValueConverter
{
  public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
    values[0] is string text ? string.Format(culture, text, values[1] as string) : "";

  public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
    throw new NotSupportedException();
}
